-- Sample store data for the stand-ins (run after src/SmartGrocer.Data.AppDb/AppDb.sql). Store 1.
-- 12345 Fizz Cola: current and next price, sign, DSD supplier, coupon 99001 (which links on to coupon 99002), promo batch 501
-- 23456 Bread: current price only, WIC; 34567: not valid at the POS (sent as a delete); 56789: no current price (skipped)

insert into ProductStatus values ('A', 'Active');
insert into ProductStatus values ('D', 'Discontinued');
insert into ProductType values ('0', 'Regular');
insert into ProductType values ('4', 'Coupon');
insert into Brand values (1, 'FizzCo');
insert into Brand values (2, 'Golden Crust');
insert into Supplier values (1, 'Fizz Distributors', 1);
insert into Supplier values (2, 'Valley Bakery Supply', 0);

insert into Product values ('0000000012345', '0', 'A', 1, 'Cola 2L', 2, 'L');
insert into Product values ('0000000023456', '0', 'A', 2, 'White Bread', 20, 'OZ');
insert into Product values ('0000000034567', '0', 'D', 2, 'Rye Bread', 16, 'OZ');
insert into Product values ('0000000056789', '0', 'A', 2, 'Bagels 6ct', 1, 'EA');
insert into Product values ('0000000099001', '4', 'A', 1, 'Cola Coupon', null, null);
insert into Product values ('0000000099002', '4', 'A', 1, 'Cola Bonus Coupon', null, null);

insert into ProductStore values ('0000000012345', 1, 1, 0, 0, '0000000099001');
insert into ProductStore values ('0000000023456', 1, 1, 1, 0, null);
insert into ProductStore values ('0000000034567', 1, 0, 0, 0, null);
insert into ProductStore values ('0000000056789', 1, 1, 0, 0, null);
insert into ProductStore values ('0000000099001', 1, 1, 0, 1, null);
insert into ProductStore values ('0000000099002', 1, 1, 0, 0, null);

insert into ProductPrice values ('0000000012345', 'C', 1, 2.99, 1, null, 'A', '0');
insert into ProductPrice values ('0000000012345', 'N', 1, 2.49, 1, null, 'A', '3');
insert into ProductPrice values ('0000000023456', 'C', 1, 1.99, 1, null, 'A', null);
insert into ProductPrice values ('0000000099001', 'C', 1, 0, 1, 0.75, 'C', null);
insert into ProductPrice values ('0000000099002', 'C', 1, 0, 2, 0.5, 'C', null);

insert into Register4680 values ('0000000012345', 1, 'COLA 2L  ', null, null, null, 0, 0, 0);
insert into Register4680 values ('0000000023456', 1, 'WHITE BREAD', null, null, null, 0, 0, 0);
insert into Register4680 values ('0000000099001', 1, 'COLA CPN', 99002, '1', '2', 0, 1, 0);
insert into Register4680 values ('0000000099002', 1, 'COLA BONUS CPN', 0, '3', '4', 1, 0, 1);

insert into ProductSign values ('0000000012345', null, 'Fizz Cola 2 Liter');

insert into SupplierProduct values ('0000000012345', 1, 1, 'FC-100', 6, 1);
insert into SupplierProduct values ('0000000023456', 1, 2, 'VB-220', 12, 1);

insert into ProductBatchHeader values (501, '2026-12-01 00:00:00', '2026-12-31 00:00:00');
insert into ProductBatchHeader values (502, '2026-12-01 00:00:00', null);

-- POS batch 1 is processed; POS batch 2 is not yet
insert into PosQueueHeader values (1, '2026-12-10 07:50:00', '2026-12-10 07:51:00', '2026-12-10 07:52:00');
insert into PosQueueHeader values (2, '2026-12-10 08:30:00', null, null);
insert into PosQueueItem values (1, '0000000012345', 501);
insert into PosQueueItem values (1, '0000000023456', 502);
insert into PosQueueItem values (1, '0000000034567', 502);
insert into PosQueueItem values (1, '0000000056789', 502);
insert into PosQueueItem values (2, '0000000023456', 0);

insert into Tag values (7, 'Temp group: weekend');
insert into ProductTag values (7, '0000000012345');
insert into ProductTag values (7, '0000000023456');

insert into JobQueue (RowId, JobType, CreateTmspUtc, StringData1, IntData1) values (1, 'EslUpdate', '2026-12-10 08:00:00', 'PosBatch', 1);
insert into JobQueue (RowId, JobType, CreateTmspUtc, StringData1, IntData1) values (2, 'EslUpdate', '2026-12-10 08:01:00', 'Load', null);
insert into JobQueue (RowId, JobType, CreateTmspUtc, StringData1, IntData1) values (3, 'EslUpdate', '2026-12-10 08:02:00', 'TempGroup', 7);
insert into JobQueue (RowId, JobType, CreateTmspUtc, StringData1, IntData1) values (4, 'EslUpdate', '2026-12-10 08:03:00', 'Bogus', null);
insert into JobQueue (RowId, JobType, CreateTmspUtc, StringData1, IntData1) values (5, 'EslUpdate', '2026-12-10 08:31:00', 'PosBatch', 2);
