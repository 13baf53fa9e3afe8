-- Tables of the portal stand-in (stubs/gateway), which replaces the tenant portal for the agent.
-- Load into the tenant database after db/schema.sql.

-- A device the agent registered; company stays NULL until the device is assigned.
CREATE TABLE IF NOT EXISTS gateway_devices (
    serial_number VARCHAR(64) PRIMARY KEY,
    name          VARCHAR(200),
    product_code  VARCHAR(64),
    registered_by VARCHAR(200),
    registered_at TIMESTAMP NOT NULL DEFAULT now(),
    company       VARCHAR(200)
);

-- Portal sign-in accounts (plain passwords: a stand-in only).
CREATE TABLE IF NOT EXISTS gateway_accounts (
    username     VARCHAR(100) PRIMARY KEY,
    password     VARCHAR(200) NOT NULL,
    display_name VARCHAR(200) NOT NULL
);

-- The kiosk advertisement; at most one row (id = 1). ad_images holds data URLs.
CREATE TABLE IF NOT EXISTS gateway_advertisement (
    id                INTEGER PRIMARY KEY DEFAULT 1 CHECK (id = 1),
    ad_title          TEXT NOT NULL DEFAULT '',
    ad_images         TEXT[] NOT NULL DEFAULT '{}',
    ad_slide_autoplay BOOLEAN NOT NULL DEFAULT TRUE,
    ad_slide_interval INTEGER NOT NULL DEFAULT 5
);
