INSERT INTO Customers (Id, Name) VALUES (1, 'Alice Smith');
INSERT INTO Customers (Id, Name) VALUES (2, 'Bob Jones');
INSERT INTO Customers (Id, Name) VALUES (3, 'Carol White');
GO
INSERT INTO Orders (Id, CustomerId, Amount) VALUES (1, 1, 120.50);
INSERT INTO Orders (Id, CustomerId, Amount) VALUES (2, 1, 35.00);
INSERT INTO Orders (Id, CustomerId, Amount) VALUES (3, 3, 99.90);
GO
