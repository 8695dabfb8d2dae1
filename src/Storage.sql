-- The tables that the library reads. Loads again over itself.
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE TABLE IF NOT EXISTS dbo."StoragePairs" (
    "Key" bigint NOT NULL,
    "Value" bytea,
    "Version" int NOT NULL,
    PRIMARY KEY ("Key", "Version")
);

CREATE TABLE IF NOT EXISTS dbo."Branches" (
    "Id" int PRIMARY KEY,
    "IsMain" boolean NOT NULL,
    "IsMerged" boolean NOT NULL
);

-- One row for each version that a branch sees: its own and those it took from its parent branch.
CREATE TABLE IF NOT EXISTS dbo."VersionBranchReferences" (
    "BranchId" int NOT NULL,
    "Version" int NOT NULL,
    PRIMARY KEY ("BranchId", "Version")
);
