-- The history database virgo_ddb. DatabaseManager runs this file at each start, so every statement may run again.

-- Process jobs (JobDataRecorder): one row per process job run, keyed by the job's InnerId.
CREATE TABLE IF NOT EXISTS pj_data (
    guid text PRIMARY KEY,
    carrier_data_guid text,
    cj_data_guid text,
    pj_name text,
    source text,
    destination text,
    wafer_count integer,
    wafer_aborted_count integer,
    wafer_unprocessed_count integer,
    start_time timestamptz,
    end_time timestamptz
);

-- Wafers (WaferDataRecorder), keyed by the wafer's InnerId.
CREATE TABLE IF NOT EXISTS wafer_data (
    guid text PRIMARY KEY,
    pj_data_guid text,
    create_time timestamptz
);

-- Recipe runs (ProcessDataRecorder).
CREATE TABLE IF NOT EXISTS process_data (
    guid text PRIMARY KEY,
    recipe_name text,
    wafer_data_guid text,
    process_in text,
    process_status text,
    process_begin_time timestamptz,
    process_end_time timestamptz
);

-- Recorded DATA values (DataCollectionManager): each row holds the SaveDB values that changed since the row before.
CREATE TABLE IF NOT EXISTS data_collection (
    time timestamptz NOT NULL,
    data jsonb NOT NULL
);
CREATE INDEX IF NOT EXISTS data_collection_time ON data_collection (time);
