-- The example's own rows of the host's database: this till, the printer's set-up and the VAT rates,
-- each inserted only where it is missing, so a kept database keeps its own.
INSERT OR IGNORE INTO tills (id, code, rt_till_frmw_update) VALUES (1, 'CASSA01', 1);
INSERT OR IGNORE INTO shops (id, prepay_recharge_vat_id) VALUES (1, 1);
INSERT OR IGNORE INTO vats (id, code, rt_vat_id) VALUES (1, 'IVA22', 1), (2, 'IVA10', 2);
INSERT OR IGNORE INTO rt_vats (id, dep, vat_percent, rt_date, rt_sale_types, rt_snd_vat) VALUES
	(1, 1, 22, '2026-01-01 00:00:00', 1, 1),
	(2, 2, 10, '2026-01-01 00:00:00', 1, 1);
INSERT OR IGNORE INTO rt_setup (id, rt_paper_saving, rt_enable_printing_payment, rt_wizard_passwd, rt_wizard_timeout,
	rt_financial_report_on_closing, rt_enable_double_invoice,
	rt_fiscal_code, rt_vat_lab, rt_fp90iii_mot, rt_fp90iii_sig, rt_retry_upd, rt_timeout_upd, rt_num_retry_upd)
	VALUES (1, 1, 1, '', 0, 0, 0,
	'RSSMRA80A01H501U', '01234567890', 'http://127.0.0.1/fp90iii/firmware.bin', 'http://127.0.0.1/fp90iii/firmware.sig', 1, 15, 3);
-- Firmware 06.04 scheduled for this till, all day from 2026-01-01: a printer that reports an older one is updated.
INSERT INTO rt_tills_upd (till_id, upd_date, upd_start, upd_end, upd_new_version, upd_new_build)
	SELECT 1, '2026-01-01 00:00:00', 0, 1439, '06.04', 0 WHERE NOT EXISTS (SELECT 1 FROM rt_tills_upd WHERE till_id = 1);
