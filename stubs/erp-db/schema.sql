-- Stand-in for the ERP's Oracle databases, on PostgreSQL (see stubs/Oracle.ManagedDataAccess).
-- Each Oracle user that Web.config and the code name is a role with a schema of its own name,
-- first on its search path; Data Source ERPDB is database erpdb, UBOB77 is ubob77.
-- Loaded anew by the start script (psql as postgres); the tests add their own rows.
\set ON_ERROR_STOP on
DROP DATABASE IF EXISTS erpdb WITH (FORCE);
DROP DATABASE IF EXISTS ubob77 WITH (FORCE);
DO $$
DECLARE login text[];
BEGIN
    FOREACH login SLICE 1 IN ARRAY ARRAY[['erp', 'erp'], ['ussoft', 'ussoft'], ['galvilor', 'galvilor'],
                                         ['chatbot', 'chatbot'], ['ubob3_msg_tot', '<password>']] LOOP
        IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = login[1]) THEN
            EXECUTE format('CREATE ROLE %I LOGIN', login[1]);
        END IF;
        EXECUTE format('ALTER ROLE %I PASSWORD %L', login[1], login[2]);
    END LOOP;
END $$;
CREATE DATABASE erpdb;
CREATE DATABASE ubob77;

\connect erpdb
CREATE FUNCTION public.nvl(anyelement, anyelement) RETURNS anyelement LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE VIEW public.dual AS SELECT 'X'::varchar(1) AS dummy;
GRANT SELECT ON public.dual TO PUBLIC;
CREATE SCHEMA ussoft AUTHORIZATION ussoft;
CREATE SCHEMA erp AUTHORIZATION erp;
CREATE SCHEMA galvilor AUTHORIZATION galvilor;
CREATE SCHEMA chatbot AUTHORIZATION chatbot;

SET ROLE ussoft;
CREATE TABLE company_mst (
    cd_company      varchar(20) PRIMARY KEY,
    yn_send_tel_chk varchar(1),
    yn_sms_use      varchar(1)
);

SET ROLE erp;
-- The sales that PRO_BI_SALEINFO reports.
CREATE TABLE sale_info (
    cd_company varchar(20) NOT NULL, dt_sale varchar(8) NOT NULL, cd_salebill varchar(30) NOT NULL,
    cd_shop varchar(20), ds_shop varchar(100), ds_posno varchar(10), cd_style varchar(30), ds_style varchar(100),
    cd_color varchar(10), ds_color varchar(50), cd_size varchar(10), ds_style_etc varchar(100),
    un_retail numeric, un_acsale numeric, qt_sale numeric, am_acsale numeric, transaction_datetime varchar(20),
    ean_code varchar(30), material_code varchar(30), delta_data_flag varchar(1), tax_amount varchar(20),
    transaction_type_english varchar(20)
);
CREATE FUNCTION pro_bi_saleinfo(in_cd_company varchar, in_cd_depart varchar, in_cd_shop varchar,
                                in_dt_fdate varchar, in_dt_tdate varchar,
                                OUT out_msg varchar, OUT out_cursor refcursor) LANGUAGE plpgsql AS $$
BEGIN
    OPEN out_cursor FOR
        SELECT dt_sale, cd_salebill, cd_shop, ds_shop, ds_posno, cd_style, ds_style, cd_color, ds_color, cd_size,
               ds_style_etc, un_retail, un_acsale, qt_sale, am_acsale, transaction_datetime, ean_code,
               material_code, delta_data_flag, tax_amount, transaction_type_english
          FROM sale_info
         WHERE cd_company = in_cd_company
           AND (in_cd_shop IS NULL OR cd_shop = in_cd_shop)
           AND dt_sale BETWEEN in_dt_fdate AND in_dt_tdate
         ORDER BY dt_sale, cd_salebill;
END $$;
CREATE TABLE product_mst (
    cd_company varchar(20), cd_depart varchar(20), cd_style varchar(30), ds_degree numeric,
    cd_supplier varchar(20), cd_country varchar(10)
);
CREATE TABLE product_det (
    cd_company varchar(20), cd_depart varchar(20), cd_style varchar(30), ds_degree numeric,
    cd_color varchar(10), cd_size varchar(10), qt_plan numeric
);
CREATE TABLE style_view (
    cd_company varchar(20), cd_depart varchar(20), cd_style varchar(30), cd_color varchar(10), cd_size varchar(10),
    ds_style varchar(100), ds_color varchar(50), cd_sizetype varchar(10), ds_sizetype varchar(50), un_tag numeric,
    ds_stylebarcode varchar(30), cd_class0 varchar(10), ds_class0 varchar(50), cd_class1 varchar(10),
    ds_class1 varchar(50), cd_class8 varchar(10), ds_class8 varchar(50)
);
CREATE TABLE style_mix (cd_company varchar(20), cd_depart varchar(20), cd_style varchar(30), ds_mix varchar(200));
-- The lookups behind FN_DS_ETC ('DS_SUPPLIER') and FN_DS_CODE.
CREATE TABLE supplier_mst (cd_company varchar(20), cd_depart varchar(20), cd_supplier varchar(20), ds_supplier varchar(100));
CREATE TABLE code_det (cd_company varchar(20), cd_depart varchar(20), cd_field varchar(10), cd_code varchar(20), ds_code varchar(100));
CREATE FUNCTION fn_ds_etc(p_kind text, p_company text, p_depart text, p_code text,
                          p_etc1 text, p_etc2 text, p_etc3 text, p_etc4 text) RETURNS text LANGUAGE sql STABLE AS $$
    SELECT ds_supplier FROM supplier_mst
     WHERE p_kind = 'DS_SUPPLIER' AND cd_company = p_company AND cd_depart = p_depart AND cd_supplier = p_code
$$;
CREATE FUNCTION fn_ds_code(p_company text, p_depart text, p_field text, p_code text) RETURNS text LANGUAGE sql STABLE AS $$
    SELECT ds_code FROM code_det
     WHERE cd_company = p_company AND cd_depart = p_depart AND cd_field = p_field AND cd_code = p_code
$$;

SET ROLE galvilor;
CREATE SEQUENCE asboard_no;
CREATE TABLE asboard_det (
    cd_company varchar(20), cd_board varchar(20), no_board integer, no_reference integer, ds_title varchar(200),
    time_ans varchar(10), cd_deve varchar(10), cd_register varchar(20), dm_register timestamp
);
CREATE TABLE asboard_process (
    cd_company varchar(20), cd_board varchar(20), no_board integer, tp_progress varchar(1), dt_accept varchar(8),
    cd_register varchar(20)
);
CREATE TABLE asboard_content (cd_company varchar(20), cd_board varchar(20), no_board integer, cl_content text);
CREATE TABLE user_mst (cd_user varchar(50) PRIMARY KEY, user_api_key varchar(100));

SET ROLE chatbot;
CREATE TABLE naverworks_client_app (
    client_id varchar(100) PRIMARY KEY, client_secret varchar(200), client_service_account varchar(200),
    client_key_path varchar(500), yn_use varchar(1)
);
CREATE TABLE naverworks_bot (bot_id varchar(50) PRIMARY KEY, bot_name varchar(100), bot_secret varchar(200), yn_use varchar(1));
CREATE TABLE naverworks_bot_channel (
    bot_id varchar(50), channel_id varchar(100), channel_id_key varchar(100), yn_use varchar(1),
    PRIMARY KEY (bot_id, channel_id)
);

\connect ubob77
CREATE SCHEMA ubob3_msg_tot AUTHORIZATION ubob3_msg_tot;
SET ROLE ubob3_msg_tot;
CREATE TABLE sms_confirm (
    cd_company varchar(20), cd_shop varchar(20), tp_confirm varchar(1), ds_phone varchar(20), yn_confirm varchar(1)
);
