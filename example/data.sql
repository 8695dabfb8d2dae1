-- The example's data, in place of whatever the tables held: a main, merged branch with versions 1
-- and 2, a grid (key 100) that lists items 101 and 102, and the items' values.
TRUNCATE dbo."StoragePairs", dbo."Branches", dbo."VersionBranchReferences";

INSERT INTO dbo."Branches" VALUES (1, true, true);
INSERT INTO dbo."VersionBranchReferences" VALUES (1, 1), (1, 2);

-- One StorageInfo record an item, as its data type writes them: StorageGridKey (8 bytes, little
-- endian), Type, Index, then Text after its length byte.
INSERT INTO dbo."StoragePairs" VALUES
    (100, '\x6500000000000000 01 00 05 6170706c65 6600000000000000 01 01 04 70656172', 1),
    (101, convert_to('apple, version 1', 'UTF8'), 1),
    (102, convert_to('pear, version 1', 'UTF8'), 1),
    (102, convert_to('pear, version 2', 'UTF8'), 2),
    (103, convert_to('fig, version 2', 'UTF8'), 2);
