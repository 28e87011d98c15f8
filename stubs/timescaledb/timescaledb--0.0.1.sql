-- Stand-in for the TimescaleDB extension, which Debian's PostgreSQL has no package for.
-- It holds only what the program calls: create_hypertable(table, time_column,
-- chunk_time_interval => ..., if_not_exists => ...) records the table and its time column
-- (no chunking or partitioning is done: the table stays a plain table), and the views
-- timescaledb_information.hypertables and timescaledb_information.dimensions list what was
-- recorded, with the columns DatabaseMaintenanceService reads.

CREATE SCHEMA _timescaledb_catalog;
CREATE SCHEMA timescaledb_information;

CREATE TABLE _timescaledb_catalog.hypertable (
    id                  serial PRIMARY KEY,
    table_oid           oid NOT NULL UNIQUE,
    time_column_name    name NOT NULL,
    chunk_time_interval interval NOT NULL
);

CREATE FUNCTION create_hypertable(
    relation            regclass,
    time_column_name    name,
    chunk_time_interval interval DEFAULT INTERVAL '7 days',
    if_not_exists       boolean DEFAULT FALSE)
RETURNS TABLE (hypertable_id integer, schema_name name, table_name name, created boolean)
LANGUAGE plpgsql AS $$
DECLARE
    existing integer;
BEGIN
    SELECT h.id INTO existing FROM _timescaledb_catalog.hypertable h WHERE h.table_oid = relation;
    IF existing IS NOT NULL THEN
        IF NOT if_not_exists THEN
            RAISE EXCEPTION 'table "%" is already a hypertable', relation;
        END IF;
        RAISE NOTICE 'table "%" is already a hypertable, skipping', relation;
        RETURN QUERY SELECT existing, n.nspname, c.relname, FALSE
            FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.oid = relation;
        RETURN;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_attribute a
                   WHERE a.attrelid = relation AND a.attname = time_column_name AND NOT a.attisdropped) THEN
        RAISE EXCEPTION 'column "%" does not exist', time_column_name;
    END IF;
    INSERT INTO _timescaledb_catalog.hypertable (table_oid, time_column_name, chunk_time_interval)
        VALUES (relation, time_column_name, chunk_time_interval) RETURNING id INTO existing;
    RETURN QUERY SELECT existing, n.nspname, c.relname, TRUE
        FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.oid = relation;
END;
$$;

CREATE VIEW timescaledb_information.hypertables AS
    SELECT n.nspname AS hypertable_schema, c.relname AS hypertable_name, 1 AS num_dimensions
    FROM _timescaledb_catalog.hypertable h
    JOIN pg_class c ON c.oid = h.table_oid
    JOIN pg_namespace n ON n.oid = c.relnamespace;

CREATE VIEW timescaledb_information.dimensions AS
    SELECT n.nspname AS hypertable_schema, c.relname AS hypertable_name, 1 AS dimension_number,
           h.time_column_name AS column_name, 'Time'::text AS dimension_type,
           h.chunk_time_interval AS time_interval
    FROM _timescaledb_catalog.hypertable h
    JOIN pg_class c ON c.oid = h.table_oid
    JOIN pg_namespace n ON n.oid = c.relnamespace;

GRANT USAGE ON SCHEMA timescaledb_information TO PUBLIC;
GRANT SELECT ON ALL TABLES IN SCHEMA timescaledb_information TO PUBLIC;
