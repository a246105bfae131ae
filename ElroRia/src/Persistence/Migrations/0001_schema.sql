-- The tables that the SQL written out in the services names, with the columns it reads and writes.

-- Branches, catalogue, stock and stocktakes (StocktakeService).
CREATE TABLE erp_branches (
    branch_id bigserial PRIMARY KEY,
    name text NOT NULL,
    is_active boolean NOT NULL
);

CREATE TABLE erp_products (
    product_id bigserial PRIMARY KEY,
    name text NOT NULL,
    sku text,
    is_active boolean NOT NULL
);

CREATE TABLE erp_product_variants (
    variant_id bigserial PRIMARY KEY,
    product_id bigint NOT NULL,
    sku text,
    is_active boolean NOT NULL
);

CREATE TABLE erp_product_variant_barcodes_map (
    variant_id bigint NOT NULL,
    barcode text NOT NULL
);

CREATE TABLE erp_product_colors (
    color_id bigserial PRIMARY KEY,
    name text NOT NULL
);

CREATE TABLE erp_product_sizes (
    size_id bigserial PRIMARY KEY,
    name text NOT NULL
);

CREATE TABLE erp_product_variant_options_mtm (
    variant_id bigint NOT NULL,
    option_type text NOT NULL,
    option_id bigint NOT NULL
);

CREATE TABLE erp_fiscal_years (
    fiscal_year_id bigserial PRIMARY KEY,
    is_current boolean NOT NULL
);

CREATE TABLE erp_inventory (
    branch_id bigint NOT NULL,
    variant_id bigint NOT NULL,
    fiscal_year_id bigint,
    base_cost numeric,
    markup_percent numeric,
    quantity integer NOT NULL,
    UNIQUE (branch_id, variant_id)
);

CREATE TABLE erp_stocktakes (
    stocktake_id bigserial PRIMARY KEY,
    branch_id bigint NOT NULL,
    notes text,
    status text NOT NULL DEFAULT 'in_progress',
    started_at timestamptz NOT NULL DEFAULT now(),
    completed_at timestamptz
);

CREATE TABLE erp_stocktake_lines (
    line_id bigserial PRIMARY KEY,
    stocktake_id bigint NOT NULL,
    variant_id bigint NOT NULL,
    expected_qty integer NOT NULL,
    scanned_qty integer NOT NULL DEFAULT 0,
    updated_at timestamptz
);

CREATE TABLE erp_settings (
    admin_email_recipients text NOT NULL
);

CREATE TABLE auth_admin_tokens (
    auth_token_id bigserial PRIMARY KEY,
    auth_email text NOT NULL
);

CREATE TABLE erp_audit_log (
    actor_id bigint,
    action text NOT NULL,
    entity_type text NOT NULL,
    entity_id bigint,
    details jsonb
);

-- Permissions (UserAdminService.LoadPermissions).
CREATE TABLE permissions (
    id bigserial PRIMARY KEY,
    key text NOT NULL,
    label text NOT NULL,
    category text NOT NULL,
    description text NOT NULL
);

-- Sales, payments, online orders and returns (ReportsService).
CREATE TABLE invoices (
    id bigserial PRIMARY KEY,
    invoice_no text NOT NULL,
    created_at timestamptz NOT NULL,
    customer_name text NOT NULL,
    branch_name text NOT NULL,
    status text NOT NULL,
    total_amount numeric NOT NULL,
    discount_amount numeric NOT NULL,
    tax_amount numeric NOT NULL,
    net_total numeric NOT NULL,
    source text NOT NULL,
    payment_method text NOT NULL,
    lifecycle_status text
);

CREATE TABLE colors (
    id bigserial PRIMARY KEY,
    cost_price numeric NOT NULL,
    size text,
    color_name text,
    color_hex text,
    color_ord integer
);

CREATE TABLE invoice_items (
    invoice_id bigint NOT NULL,
    product_id bigint NOT NULL,
    line_id bigint NOT NULL,
    quantity integer NOT NULL,
    unit_price numeric NOT NULL
);

CREATE TABLE invoice_payments (
    invoice_id bigint NOT NULL,
    payment_method text NOT NULL,
    amount numeric,
    paid_at timestamptz
);

CREATE TABLE online_orders (
    id bigserial PRIMARY KEY,
    order_no text NOT NULL,
    created_at timestamptz NOT NULL,
    customer_name text NOT NULL,
    channel text NOT NULL,
    payment_status text NOT NULL,
    total_amount numeric NOT NULL,
    payment_method text NOT NULL,
    paid_at timestamptz,
    settlement_note text
);

CREATE TABLE sale_returns (
    id text PRIMARY KEY,
    created_at timestamptz NOT NULL,
    invoice_id bigint NOT NULL,
    customer_name text,
    quantity integer NOT NULL,
    amount numeric NOT NULL,
    refund_method text NOT NULL,
    restocked boolean NOT NULL,
    reason text
);

CREATE TABLE sale_return_items (
    return_id text NOT NULL,
    quantity integer NOT NULL,
    amount numeric NOT NULL
);

-- Telegram settings of the reports (ReportsService.SendToTelegram).
CREATE TABLE store_settings (
    id integer PRIMARY KEY,
    bot_token text NOT NULL,
    chat_id text NOT NULL
);

-- The reports' products are the catalogue's products under another name.
CREATE VIEW products AS
SELECT product_id AS id, name FROM erp_products;
