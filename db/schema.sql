CREATE TABLE BoxCluster (
    BoxId smallint NOT NULL PRIMARY KEY,
    ClusterId smallint NOT NULL
);

CREATE TABLE BoxReading (
    BoxId smallint NOT NULL REFERENCES BoxCluster (BoxId),
    ReadingTime datetime NOT NULL,
    Reading float NOT NULL,
    PRIMARY KEY (BoxId, ReadingTime)
);
