-- The hub's part for the README's start: the user jdoe (in ldap/users.ldif) holds an instance of a
-- service with a cancel workflow, and request activity 1 runs this program as a 30-day subscription.
-- The relay and the request API are those that scripts/services starts.
UPDATE Setting SET Value = '10025' WHERE Name = 'MailRelayPort';
INSERT INTO "User" (Id, UserID) VALUES (1, 'jdoe');
INSERT INTO Service (Id, Instanciate) VALUES (1, 0);
INSERT INTO Workflow (Id, Type) VALUES (1, 0);
INSERT INTO Service_Workflow (Id, Service_Id, Workflow_Id) VALUES (1, 1, 1);
INSERT INTO ServiceInstance (Id, Status, Service_Id, User_Id) VALUES (1, 0, 1, 1);
INSERT INTO ServiceInstance_Request (Id, Status, ServiceInstance_Id) VALUES (1, 0, 1);
INSERT INTO RequestActivity (Id, Status, Path, ServiceInstance_Request_Id) VALUES (1, 0, 'Subscription', 1);
INSERT INTO ActivityParameter (RequestActivity_Id, Name, Value) VALUES
    (1, 'SubscriptionDays', '30'),
    (1, 'RemindUserDaysBeforeSubscriptionEnd', '5'),
    (1, 'ReminderMailSubject', 'Your subscription ends soon'),
    (1, 'ReminderMailBody', '<p>Your subscription ends in 5 days. Extend it in the portal to keep it.</p>'),
    (1, 'ReminderMailMailFromAddress', 'hub@orbitra.test'),
    (1, 'ReminderMailSMTPServer', '127.0.0.1'),
    (1, 'AlvotoRequestAPIUrl', 'http://127.0.0.1:10080/');
