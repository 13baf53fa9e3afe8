-- The tenant database tables that DatabaseClient's SQL uses.
CREATE TABLE IF NOT EXISTS users (
    id        SERIAL PRIMARY KEY,
    device_id VARCHAR(32),
    full_name VARCHAR(200)
);

CREATE TABLE IF NOT EXISTS zkteco_attendance_logs (
    id          BIGSERIAL PRIMARY KEY,
    device_sn   VARCHAR(64) NOT NULL,
    pin         VARCHAR(32) NOT NULL,
    check_time  TIMESTAMP NOT NULL,
    check_type  SMALLINT,
    verify_type SMALLINT,
    work_code   INTEGER,
    raw_line    TEXT,
    employee_id INTEGER REFERENCES users (id),
    UNIQUE (device_sn, pin, check_time)
);
