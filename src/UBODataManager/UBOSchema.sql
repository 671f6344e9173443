-- EvreLor's databases (PostgreSQL). Run this file on both: the source database holds UBOConfigurations and
-- UBOSFRecords, the destination database UBOSecuredData.

-- Source: the two key holders and the admin, one row.
CREATE TABLE IF NOT EXISTS UBOConfigurations (
    UserOneIdentity  varchar(256),
    UserTwoIdentity  varchar(256),
    UBOAdminIdentity varchar(256)
);

-- Source: the UBO records to secure; QuatefenProcessed is set once EvreLor has handled a record,
-- QuatefenStatus is then "Secured" or "Error".
CREATE TABLE IF NOT EXISTS UBOSFRecords (
    ID                serial PRIMARY KEY,
    SFKey             varchar(256) NOT NULL,
    GivenName         varchar(256),
    FamilyName        varchar(256),
    Amendment         varchar(256),
    QuatefenStatus    varchar(32),
    QuatefenProcessed boolean NOT NULL DEFAULT false
);

-- Destination: the secured records.
CREATE TABLE IF NOT EXISTS UBOSecuredData (
    QuatefenID  varchar(64) PRIMARY KEY,
    Name        varchar(520),
    SFID        varchar(256),
    SecuredData text NOT NULL
);
