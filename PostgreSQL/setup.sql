-- Setup table of the PostgreSQL warehouse (the installer's job; EnsureBC2SQLTables creates the rest).
-- Run once against the warehouse database:   psql -d bc2sql -f PostgreSQL/setup.sql
-- then add one row per environment; environment_code is the setting "EnvironmentCode" in lower case:
--   insert into bc2sql.tenant_setup (environment_code, client_id, client_secret, environment_name, aad_tenant_id)
--   values ('demo', '<client id>', '<client secret>', '<BC environment name>', '<Entra tenant id>');
CREATE SCHEMA IF NOT EXISTS bc2sql;

CREATE TABLE IF NOT EXISTS bc2sql.tenant_setup (
    environment_code VARCHAR(50)  NOT NULL,
    client_id        VARCHAR(100) NOT NULL,
    client_secret    VARCHAR(250) NOT NULL,
    environment_name VARCHAR(100) NOT NULL,
    aad_tenant_id    VARCHAR(100) NOT NULL,
    CONSTRAINT pk_tenant_setup PRIMARY KEY (environment_code)
);
