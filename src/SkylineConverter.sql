-- Schema of the SkylineConverter database shared by the scheduler, the converter nodes and the web sites.
CREATE TABLE IF NOT EXISTS Status (
	StatusId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Name VARCHAR(50) NOT NULL UNIQUE
);
INSERT IGNORE INTO Status (Name) VALUES ('Ready'), ('Busy'), ('Completed');

CREATE TABLE IF NOT EXISTS PdfConverters (
	PdfConverterId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Name VARCHAR(100) NOT NULL,
	StatusId INT NOT NULL,
	Online TINYINT(1) NOT NULL DEFAULT 1,
	StartTime DATETIME NULL
);

CREATE TABLE IF NOT EXISTS SkylineInstances (
	SkylineInstanceId CHAR(36) NOT NULL PRIMARY KEY,
	Online TINYINT(1) NOT NULL DEFAULT 1,
	UploadFolder VARCHAR(260) NOT NULL
);

CREATE TABLE IF NOT EXISTS Jobs (
	JobId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Guid CHAR(36) NOT NULL,
	PdfConverterId INT NOT NULL,
	Filename VARCHAR(260) NOT NULL,
	FileSize INT NOT NULL,
	FileExtn VARCHAR(260) NOT NULL,
	OriginalFilename VARCHAR(260) NOT NULL,
	SkylineInstanceId CHAR(36) NOT NULL,
	StatusId INT NOT NULL,
	SubmittedDate DATETIME NOT NULL
);
