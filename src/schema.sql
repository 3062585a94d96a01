CREATE TABLE IF NOT EXISTS station (
    timestampframe timestamp NOT NULL,
    riverlevel real,
    pluviometer real,
    anapacket boolean,
    flow real
);

CREATE TABLE IF NOT EXISTS retrans (
    timestampframe timestamp NOT NULL,
    riverlevel real,
    pluviometer real,
    flow real
);

CREATE TABLE IF NOT EXISTS parameters (
    enableflow boolean NOT NULL,
    enablelevel boolean NOT NULL,
    enablepluv boolean NOT NULL,
    eqa real NOT NULL,
    eqb real NOT NULL,
    eqc real NOT NULL,
    offsetval real NOT NULL
);

INSERT INTO parameters (enableflow, enablelevel, enablepluv, eqa, eqb, eqc, offsetval)
SELECT true, true, true, 1, 1, 1, 0
WHERE NOT EXISTS (SELECT 1 FROM parameters);
