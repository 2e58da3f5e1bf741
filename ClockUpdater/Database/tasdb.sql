-- The Wintas tables that DataAccess reads and fixes, with only the columns its queries use.
CREATE DATABASE IF NOT EXISTS tasdb CHARACTER SET utf8mb4;
USE tasdb;

CREATE TABLE IF NOT EXISTS person (
    perno INT NOT NULL PRIMARY KEY,
    name VARCHAR(50) NOT NULL DEFAULT '',
    family VARCHAR(50) NOT NULL DEFAULT '',
    cardno BIGINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ioinfo (
    perno INT NOT NULL,
    enterdate VARCHAR(10) NOT NULL DEFAULT '',
    entertime VARCHAR(5) NOT NULL DEFAULT '',
    exitdate VARCHAR(10) NOT NULL DEFAULT '',
    exittime VARCHAR(5) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS invalidcards (
    cardno BIGINT NOT NULL,
    date VARCHAR(10) NOT NULL DEFAULT '',
    time VARCHAR(5) NOT NULL DEFAULT ''
);
