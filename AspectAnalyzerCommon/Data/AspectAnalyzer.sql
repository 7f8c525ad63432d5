-- Schema of the local database file (AspectAnalyzer.sdf): the tables and columns that DBTools reads
-- and writes. A missing database file is created from this script.
CREATE TABLE MATRIX (
    id_matrix INTEGER PRIMARY KEY,
    id_matrix_type INT NOT NULL,
    id_result INT NULL,
    name NVARCHAR(100),
    [group] NVARCHAR(100),
    dim1 INT NOT NULL,
    dim2 INT NOT NULL,
    data BLOB
);

CREATE TABLE RESULT (
    id_result INTEGER PRIMARY KEY,
    id_method INT NOT NULL,
    [desc] NVARCHAR(255),
    id_matrix INT NOT NULL,
    BicNum INT,
    diff FLOAT,
    steps INT
);

CREATE TABLE BICLUSTER (
    id_bicluster INTEGER PRIMARY KEY,
    id_matrix INT NOT NULL,
    id_result INT NULL,
    index_nbr INT,
    cluster1 BLOB,
    cluster2 BLOB,
    similarity FLOAT,
    ACV FLOAT
);

CREATE TABLE FEATURE (
    id_feature INTEGER PRIMARY KEY,
    id_result INT NOT NULL,
    [index] INT,
    value FLOAT,
    id_feature_type INT NOT NULL
);

CREATE TABLE MATRIX_PROPERTIES (
    id_matrix INT NOT NULL
);
