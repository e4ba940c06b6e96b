-- Sample rows for the example: one posted type-16 rule (会员N折购) at N 0.8, valid on any date,
-- whose condition and content goods are the class TEA; three goods; one customer.
SET NAMES utf8mb4;
INSERT INTO SPromoExType(SPromoTypeID, SPromoType) VALUES (16, '会员N折购');
INSERT INTO SPromoEx(SPromoID, Manual_ID, SPromoTypeID, Description, Remark, Cancel, Posted, TakeEffectDate, LapseDate, BalanceDiscount)
VALUES ('SP0001', 'M0001', 16, 'Members buy tea at 0.8', '', 0, 1, '2000-01-01', '9999-12-31', 0.9);
INSERT INTO SPromoExProp(SPromoID, Name, Value) VALUES ('SP0001', 'SpDateType', '1'), ('SP0001', 'Discount', '0.8');
INSERT INTO SPromoExGoodsCondition(SPromoID, GroupID, FieldName, Value) VALUES ('SP0001', 1, 'Class_ID', 'TEA');
INSERT INTO SPromoExGoodsContent(SPromoID, GroupID, FieldName, Value) VALUES ('SP0001', 1, 'Class_ID', 'TEA');
INSERT INTO Goods(Goods_No, Class_ID) VALUES ('G001', 'TEA'), ('G002', 'TEA'), ('G003', 'RICE');
INSERT INTO Customer(Customer_ID, Class_ID) VALUES ('C001', 'RETAIL');
