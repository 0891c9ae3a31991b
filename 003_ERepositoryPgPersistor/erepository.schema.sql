-- Schema of the erepository module (version 1) in an AIS database ais<dbid:N>.
-- Run by the server manager when it initialises the module (AisInitModule(dbid, 'erepository', 1)).
-- The persistor connects as the role erepository with the password its connection string holds.
DO $$
BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'erepository') THEN
    CREATE ROLE erepository LOGIN PASSWORD 'DB_PASSWORD_PLACEHOLDER';
  END IF;
END
$$;

CREATE SCHEMA erepository;

CREATE TABLE erepository.metadata (
  fileid uuid NOT NULL,
  repository text NOT NULL,
  filepath text NOT NULL,
  filedate timestamp,
  patientid text,
  visitid text,
  modified timestamp NOT NULL,
  created timestamp NOT NULL,
  creator text NOT NULL,
  signaturecertificatethumbnail text,
  signatureexpiration timestamp,
  signaturestate integer,
  sha256 text,
  tag text,
  PRIMARY KEY (repository, fileid)
);

CREATE TABLE erepository.log (
  fileid uuid NOT NULL,
  repository text NOT NULL,
  datetime timestamp NOT NULL,
  clientmachinename text,
  authusername text,
  operation integer NOT NULL,
  parameters text,
  tag text
);

-- repository '*' holds the default path template; placeholders {cgmserver}, {database}/{db}, {repository}/{repo}
CREATE TABLE erepository.paths (
  repository text NOT NULL,
  path text
);

GRANT USAGE ON SCHEMA erepository TO erepository;
GRANT SELECT, INSERT, UPDATE, DELETE ON erepository.metadata, erepository.log TO erepository;
GRANT SELECT ON erepository.paths TO erepository;
