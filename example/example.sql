-- The example's own rows of the host's database: this till, the printer's set-up and the VAT rates.
INSERT OR REPLACE INTO tills (id, code, rt_till_frmw_update) VALUES (1, 'CASSA01', 0);
INSERT OR REPLACE INTO shops (id, prepay_recharge_vat_id) VALUES (1, 1);
INSERT OR REPLACE INTO vats (id, code, rt_vat_id) VALUES (1, 'IVA22', 1), (2, 'IVA10', 2);
INSERT OR REPLACE INTO rt_vats (id, dep, vat_percent, rt_date, rt_sale_types, rt_snd_vat) VALUES
	(1, 1, 22, '2026-01-01 00:00:00', 0, 1),
	(2, 2, 10, '2026-01-01 00:00:00', 0, 2);
INSERT OR REPLACE INTO rt_setup (id, rt_paper_saving, rt_enable_printing_payment, rt_wizard_passwd, rt_wizard_timeout,
	rt_financial_report_on_closing, rt_enable_double_invoice)
	VALUES (1, 1, 1, '', 0, 0, 0);
