-- The tables of the hub's domain database that DomainContainer maps to (SQLite).
CREATE TABLE "User" (Id INTEGER PRIMARY KEY, UserID TEXT);
CREATE TABLE Service (Id INTEGER PRIMARY KEY, Instanciate BIT);
CREATE TABLE Workflow (Id INTEGER PRIMARY KEY, Type INT NOT NULL);
CREATE TABLE Service_Workflow (Id INTEGER PRIMARY KEY, Service_Id INT REFERENCES Service(Id), Workflow_Id INT REFERENCES Workflow(Id));
CREATE TABLE ServiceInstance (Id INTEGER PRIMARY KEY, Status INT NOT NULL, Service_Id INT REFERENCES Service(Id), User_Id INT REFERENCES "User"(Id));
CREATE TABLE ServiceInstance_Request (Id INTEGER PRIMARY KEY, Status INT NOT NULL, ServiceInstance_Id INT REFERENCES ServiceInstance(Id));
CREATE TABLE RequestActivity (Id INTEGER PRIMARY KEY, Status INT NOT NULL, Path TEXT, WaitUntil DATETIME,
    ServiceInstance_Request_Id INT REFERENCES ServiceInstance_Request(Id));
CREATE TABLE ActivityParameter (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Value TEXT,
    RequestActivity_Id INT REFERENCES RequestActivity(Id), UNIQUE (RequestActivity_Id, Name));
CREATE TABLE ServiceAccount (Id INTEGER PRIMARY KEY, AccountName TEXT, Password TEXT);
CREATE TABLE Setting (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Value TEXT);

INSERT INTO Setting (Name, Value) VALUES ('MailRelayServiceAccount', ''), ('MailRelayPort', '25'), ('MailRelayEnableSSL', 'false');
