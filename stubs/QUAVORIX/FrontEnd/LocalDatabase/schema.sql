-- Stand-in for the host program's database schema: the tables and columns the plug-in reads or writes, for SQLite.
-- Dates are stored as text 'yyyy-MM-dd HH:mm:ss' (see SqlHelper.TO_DATE).

CREATE TABLE IF NOT EXISTS shops (
	id INTEGER PRIMARY KEY,
	prepay_recharge_vat_id INTEGER
);

CREATE TABLE IF NOT EXISTS tills (
	id INTEGER PRIMARY KEY,
	code TEXT,
	rt_till_frmw_update INTEGER
);

CREATE TABLE IF NOT EXISTS vats (
	id INTEGER PRIMARY KEY,
	code TEXT,
	rt_vat_id INTEGER
);

CREATE TABLE IF NOT EXISTS rt_vats (
	id INTEGER PRIMARY KEY,
	dep INTEGER,
	vat_percent DECIMAL,
	rt_date DATETIME,
	rt_sale_types INTEGER,
	rt_snd_vat INTEGER
);

CREATE TABLE IF NOT EXISTS rt_setup (
	id INTEGER PRIMARY KEY,
	rt_paper_saving INTEGER,
	rt_enable_printing_payment INTEGER,
	rt_wizard_passwd TEXT,
	rt_wizard_timeout INTEGER,
	rt_financial_report_on_closing INTEGER,
	rt_enable_double_invoice INTEGER,
	rt_sale_types INTEGER,
	rt_fiscal_code TEXT,
	rt_vat_lab TEXT,
	rt_fp81ii_mot TEXT,
	rt_fp81ii_sig TEXT,
	rt_fp81ii_mot_nat TEXT,
	rt_fp81ii_sig_nat TEXT,
	rt_fp90iii_mot TEXT,
	rt_fp90iii_sig TEXT,
	rt_fp90iii_mot_nat TEXT,
	rt_fp90iii_sig_nat TEXT,
	rt_retry_upd INTEGER,
	rt_timeout_upd INTEGER,
	rt_num_retry_upd INTEGER
);

CREATE TABLE IF NOT EXISTS rt_tills_upd (
	till_id INTEGER,
	upd_date DATETIME,
	upd_start INTEGER,
	upd_end INTEGER,
	upd_new_version TEXT,
	upd_new_build INTEGER
);

CREATE TABLE IF NOT EXISTS transactions (
	till_id INTEGER,
	trans_num INTEGER,
	bookkeeping_date DATETIME,
	rt_document_number TEXT
);

CREATE TABLE IF NOT EXISTS trans_rt_fiscal_docs (
	rt_document_number TEXT,
	rt_void_fiscal_closing_num INTEGER,
	rt_void_fiscal_bill_num INTEGER
);

CREATE TABLE IF NOT EXISTS rt_status (
	shop_id INTEGER,
	till_id INTEGER,
	rttype TEXT,
	serial_number TEXT,
	main_status TEXT,
	sub_status TEXT,
	daily_open INTEGER,
	no_working_period INTEGER,
	file_to_send INTEGER,
	old_file_to_send INTEGER,
	file_rejected INTEGER,
	expiry_cd DATETIME,
	expiry_ca DATETIME,
	rt_build_number INTEGER,
	training_mode INTEGER,
	rttimestamp DATETIME,
	grand_total_amount DECIMAL,
	cn_grand_total_amount DECIMAL,
	number_fiscal_daily_closure INTEGER,
	daily_total_amount DECIMAL,
	daily_refund_amount DECIMAL,
	daily_void_amount DECIMAL,
	grand_total_void DECIMAL,
	bookkeeping_date DATETIME,
	ip_address TEXT,
	ip_netmask TEXT,
	ip_gateway TEXT,
	ip_proxy TEXT,
	ip_dns1 TEXT,
	ip_dns2 TEXT,
	Firmware TEXT,
	DGFE_File_System INTEGER,
	Last_FW_Update_Result INTEGER,
	Archived_Rej_Files INTEGER,
	Out_Of_Service INTEGER,
	Recovery_Certificate INTEGER,
	Lottery_Request_Date DATETIME,
	Lottery_Zrep_Num INTEGER,
	Lottery_Files_To_Send INTEGER,
	Lottery_Old_Files INTEGER,
	Lottery_Rej_Files INTEGER,
	Lottery_Receipt_In_The_Array INTEGER,
	Lottery_Receipt_In_FolderToSnd INTEGER,
	Lottery_Receipt_OK INTEGER,
	Lottery_Receipt_Rej INTEGER,
	rt_firmware_authentication TEXT,
	rt_daily_partial_payment DECIMAL,
	rt_daily_free_of_charge DECIMAL,
	rt_daily_disposable_vouchers DECIMAL,
	rt_daily_no_paid_goods_service DECIMAL,
	rt_daily_no_paid_goods DECIMAL,
	rt_daily_no_paid_service DECIMAL,
	rt_daily_no_paid_invoice DECIMAL,
	rt_daily_no_paid_ssn DECIMAL,
	rt_daily_discount_of_payment DECIMAL,
	rt_daily_m_discount_of_payment DECIMAL,
	rt_daily_rounded_up DECIMAL,
	rt_daily_rounded_down DECIMAL,
	rt_ereceipt_date DATETIME,
	rt_ereceipt_zrep_num INTEGER,
	rt_ereceipt_files_to_send INTEGER,
	rt_ereceipt_sent INTEGER,
	rt_ereceipt_rej_files INTEGER,
	rt_ereceipt_kind INTEGER
);
