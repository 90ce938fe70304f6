-- Smallest seed that lets a user log in (load after schema.sql; loadable repeatedly).
--
-- Login: username `admin`, password `Cyrivel#Admin1`
--   POST /api/v1/Authenticate/Login or /api/v1/Authenticate/ApiLogin with
--   {"Username":"admin","Password":"Cyrivel#Admin1"}.
--   UserService.GetUser looks the user up by Username, by Password equal to
--   UtilitiesHelper.Encrypt(<password given>) and by IsActive, so a_user.Password below holds
--   UtilitiesHelper.Encrypt('Cyrivel#Admin1'): the SHA-256 digest of the UTF-8 password as 64
--   upper-case hex characters (see @admin_password; recompute it if Encrypt changes). The company is reached
--   through the user's entity -> entity group -> company, and the user's company id through its
--   warehouse -> entity -> entity group, so all of these rows are needed.
--   The company requires a licence (RequireLicense = 1) and has no licence key: the licence check
--   stays in force and refuses.
--   The user group ADMIN holds every right the code checks (module Controller + action Name, as
--   AclHelper.hasApiAccess checks them, compared without regard to case): the first nine below and
--   the list under "Rights" at the end, gathered from every built hasApiAccess call of 001 and 002.
--   Further modules can be made with POST api/v1/Data/GenerateModules.
--
-- API key: a call with X-API-Key (appsettings ApiKeyAuthentication, e.g. user `local`) logs in as that
--   user; ApiKeyAuthorizeAttribute makes the user on first use from `rootadmin`, in rootadmin's group,
--   and refuses ("Please setup rootadmin user") while there is none. So rootadmin is seeded in ADMIN.
SET NAMES utf8mb4;

-- = UPPER(SHA2('Cyrivel#Admin1', 256))
SET @admin_password = '954F16EE50E7A8F43EE2AD8061219AA2EC1BDD286EC5CCA6BABE2B28C5024C62';

INSERT IGNORE INTO `a_company`
  (`CompanyId`, `Code`, `Name`, `LicenseKey`, `SystemLanguage`, `ApkVersion`, `Apk2Version`, `RequireLicense`, `IsInternal`,
   `EnableTagControl`, `TagCounter`, `TagCounterThreshold`, `TagPrintDelay`, `IsActive`, `CreatedBy`, `CreatedDate`,
   `IsSplitDb`, `StartTime`, `EndTime`, `EnableCustomField`, `EnableRFID`, `EnableSTPalletScan`, `EnableDebugMode`,
   `EnableTransferAutoApproval`, `EnableOrderStockValidation`, `EnableTOrderStockValidation`, `EnableOrderStockBlock`,
   `EnableTOrderStockBlock`, `EnableDirectIssue`, `EnableDirectReturn`, `EnableFIFOPickingValidation`, `EnableUserSKUChecking`,
   `EnableNoQtyDisposal`, `EnableSpaceUtilization`, `EnableRawDataDbUpdating`, `EnableProofOfDelivery`, `EnableUnitCost`,
   `EnableUnitCostEdit`, `EnableUnitPrice`, `EnableUnitPriceEdit`, `EnableIntegration`, `EnableCustomerSku`,
   `EnableUOMConversion`, `EnableWarehouseSku`)
VALUES
  (1, 'CYRIVEL', 'Cyrivel', NULL, 'en', '1.0', '1.0', 1, 0,
   0, 0, 0, 0, 1, 1, NOW(),
   0, '00:00:00', '23:59:59', 0, 1, 0, 0,
   0, 0, 0, 0,
   0, 0, 0, 0, 0,
   0, 0, 0, 0, 0,
   0, 0, 0, 0, 0,
   0, 0);

INSERT IGNORE INTO `a_country` (`CountryId`, `Code`, `Description`, `IsActive`, `CreatedBy`, `CreatedDate`)
VALUES (1, 'MY', 'Malaysia', 1, 1, NOW());

INSERT IGNORE INTO `a_region` (`RegionId`, `CompanyId`, `CountryId`, `Code`, `Description`, `Longitude`, `Latitude`, `IsActive`, `CreatedBy`, `CreatedDate`)
VALUES (1, 1, 1, 'HQ', 'Head office region', 0, 0, 1, 1, NOW());

INSERT IGNORE INTO `a_entity_group` (`EntityGroupId`, `CompanyId`, `Code`, `Description`, `IsActive`, `CreatedBy`, `CreatedDate`)
VALUES (1, 1, 'DEFAULT', 'Default entity group', 1, 1, NOW());

INSERT IGNORE INTO `a_entity` (`EntityId`, `EntityGroupId`, `Code`, `Description`, `IsActive`, `CreatedBy`, `CreatedDate`)
VALUES (1, 1, 'HQ', 'Head office', 1, 1, NOW());

INSERT IGNORE INTO `a_warehouse`
  (`WarehouseId`, `EntityId`, `RegionId`, `Code`, `Description`, `IsHQ`, `IsActive`, `CreatedBy`, `CreatedDate`,
   `Longitude`, `Latitude`, `IsTrackInventory`, `IsDowntimeNotified`)
VALUES (1, 1, 1, 'WH01', 'Main warehouse', 1, 1, 1, NOW(), 0, 0, 1, 0);

INSERT IGNORE INTO `a_user_group` (`UserGroupId`, `CompanyId`, `Code`, `Description`, `PriceAccess`, `IsActive`, `CreatedBy`, `CreatedDate`)
VALUES (1, 1, 'ADMIN', 'Administrators', 1, 1, 1, NOW());

INSERT IGNORE INTO `a_user`
  (`UserId`, `EntityId`, `Username`, `Password`, `FirstName`, `LastName`, `Email`, `UserGroupId`, `WarehouseId`,
   `AllowUnitCostView`, `AllowUnitPriceView`, `TempPasswordUsed`, `IsSystem`, `IsActive`, `CreatedBy`, `CreatedDate`,
   `NeedReset`, `GlobalApprovalLevel`)
VALUES (1, 1, 'admin', @admin_password, 'Admin', 'User', 'admin@localhost', 1, 1,
   1, 1, 0, 1, 1, 1, NOW(), 0, 0);
-- A reload keeps the row but brings its password back to the seeded one.
UPDATE `a_user` SET `Password` = @admin_password WHERE `UserId` = 1 AND `Username` = 'admin';

INSERT IGNORE INTO `a_user_warehouse_map` (`UserWarehouseMapId`, `CompanyId`, `UserId`, `WarehouseId`, `CreatedBy`, `CreatedDate`)
VALUES (1, 1, 1, 1, 1, NOW());

INSERT IGNORE INTO `a_module` (`ModuleId`, `CompanyId`, `Name`, `Controller`, `DisplayOrder`, `EnableAltName`, `IsHHT`, `IsActive`, `CreatedBy`, `CreatedDate`)
VALUES
  (1, 1, 'Data', 'Data', 1, 0, 1, 1, 1, NOW()),
  (2, 1, 'Item', 'Item', 2, 0, 1, 1, 1, NOW()),
  (3, 1, 'Warehouse', 'Warehouse', 3, 0, 1, 1, 1, NOW()),
  (4, 1, 'Master Data', 'MasterData', 4, 0, 1, 1, 1, NOW());

INSERT IGNORE INTO `a_action` (`ActionId`, `CompanyId`, `ModuleId`, `Name`, `Description`, `IsPublic`, `IsActive`, `CreatedBy`, `CreatedDate`)
VALUES
  (1, 1, 1, 'Read', 'Read', 0, 1, 1, NOW()),
  (2, 1, 1, 'View', 'View', 0, 1, 1, NOW()),
  (3, 1, 2, 'EditData', 'EditData', 0, 1, 1, NOW()),
  (4, 1, 2, 'Read', 'Read', 0, 1, 1, NOW()),
  (5, 1, 3, 'Create', 'Create', 0, 1, 1, NOW()),
  (6, 1, 3, 'View', 'View', 0, 1, 1, NOW()),
  (7, 1, 4, 'Update', 'Update', 0, 1, 1, NOW()),
  (8, 1, 4, 'Edit', 'Edit', 0, 1, 1, NOW()),
  (9, 1, 4, 'Api', 'Api', 0, 1, 1, NOW());

INSERT IGNORE INTO `a_user_action` (`UserActionId`, `UserGroupId`, `ActionId`, `IsActive`, `CreatedBy`, `CreatedDate`)
VALUES
  (1, 1, 1, 1, 1, NOW()), (2, 1, 2, 1, 1, NOW()), (3, 1, 3, 1, 1, NOW()),
  (4, 1, 4, 1, 1, NOW()), (5, 1, 5, 1, 1, NOW()), (6, 1, 6, 1, 1, NOW()),
  (7, 1, 7, 1, 1, NOW()), (8, 1, 8, 1, 1, NOW()), (9, 1, 9, 1, 1, NOW());

-- Users the code looks up by name (no password: neither can log in). rootadmin: see "API key" above.
-- sysadmin: NotificationHelper.SendSystemWebNotification sends system notices as that user.
INSERT INTO `a_user`
  (`EntityId`, `Username`, `Password`, `FirstName`, `LastName`, `UserGroupId`, `WarehouseId`,
   `AllowUnitCostView`, `AllowUnitPriceView`, `TempPasswordUsed`, `IsSystem`, `IsActive`, `CreatedBy`, `CreatedDate`,
   `NeedReset`, `GlobalApprovalLevel`)
SELECT 1, n.`Username`, NULL, n.`FirstName`, 'User', 1, 1, 1, 1, 0, 1, 1, 1, NOW(), 0, 0
FROM (SELECT 'rootadmin' AS `Username`, 'Root' AS `FirstName` UNION ALL SELECT 'sysadmin', 'System') n
WHERE NOT EXISTS (SELECT 1 FROM `a_user` u WHERE u.`Username` = n.`Username`);

-- Web notifications: the message type 'System' (SendSystemWebNotification), and the web portal that
-- NotificationHelper signals at CurrentSystemURL + "/SignalR" (hub UserSessionHub): the portal stand-in.
INSERT INTO `a_notification` (`CompanyId`, `Name`, `HasApprovalLevel`, `IsActive`)
SELECT 1, 'System', 0, 1 FROM DUAL
WHERE NOT EXISTS (SELECT 1 FROM `a_notification` WHERE `Name` = 'System');

INSERT INTO `a_system_parameter` (`CompanyId`, `Name`, `Type`, `StringValue`)
SELECT 1, 'CurrentSystemURL', 2, 'http://127.0.0.1:5118' FROM DUAL
WHERE NOT EXISTS (SELECT 1 FROM `a_system_parameter` WHERE `CompanyId` = 1 AND `Name` = 'CurrentSystemURL');
UPDATE `a_system_parameter` SET `StringValue` = 'http://127.0.0.1:5118' WHERE `CompanyId` = 1 AND `Name` = 'CurrentSystemURL';

-- Rights: every (module Controller, action Name) pair that a built AclHelper.hasApiAccess call checks,
-- one row each without regard to case. Each module, action and ADMIN right is added when missing
-- (matched by name, so rows an earlier load or a user made are kept and not doubled).
CREATE TEMPORARY TABLE `seed_right` (`Controller` varchar(255), `Action` varchar(255))
  CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
INSERT INTO `seed_right` (`Controller`, `Action`) VALUES
  ('AdHoc', 'FullAccess'),
  ('AdHocPairing', 'ADHOCPAIRING'),
  ('Adjustment', 'ADJUST'), ('Adjustment', 'Adjustment'), ('Adjustment', 'ADJUSTMENT_CONFIG'),
  ('Adjustment', 'Update'),
  ('ALevelPairing', 'ALevelPairing'),
  ('Amendment', 'Amendment'),
  ('Api', 'Edit'), ('Api', 'UpdateInventory'), ('Api', 'ViewList'),
  ('API_INTEGRATION', 'integration'),
  ('API_MASTERS', 'POST'),
  ('AutoMarkAsSold', 'AutoMarkAsSold'),
  ('Batch', 'ADD'),
  ('Bin', 'IsApiAccess'),
  ('BinStockTake', 'STBIN'),
  ('CARTON_CONTAINER_BULKSHIP', 'CARTON_CONTAINER_BULKSHIP_CONFIG'),
  ('CARTON_CROSSWAREHOUSE_BULKSHIP', 'CARTON_CROSSWAREHOUSE_BULKSHIP_CONFIG'),
  ('Category', 'Read'),
  ('ConsignmentAPI', 'UpdateAPI'),
  ('ContainerAmendment', 'ContainerAmendment'),
  ('ContainerMigration', 'ContainerMigration'),
  ('CrossWarehouseMigration', 'CrossWarehouseMigration'),
  ('CSR', 'CSR'),
  ('CsrPcr', 'CSRPCR'),
  ('Customer', 'CSR_PCR'),
  ('Data', 'CheckSerial'), ('Data', 'DataApi'), ('Data', 'GetData'), ('Data', 'None'), ('Data', 'READ'),
  ('Data', 'Select'), ('Data', 'Synchronize'), ('Data', 'View'),
  ('DataController', 'Read'),
  ('DeliveryOrder', 'API'), ('DeliveryOrder', 'Create'), ('DeliveryOrder', 'DeliveryOrder'),
  ('DeliveryOrder', 'GET'), ('DeliveryOrder', 'Update'),
  ('DeliveryReceiving', 'Commit'),
  ('Dev_RecordInsertTest', 'Insert'),
  ('DevelopmentGenerateController', 'Execute'),
  ('Discrepancy', 'VIEW'), ('Discrepancy', 'Write'),
  ('DiscrepancyPutaway', 'Create'),
  ('DiscrepancyReceive', 'Update'),
  ('Disposal', 'Create'), ('Disposal', 'Disposal'), ('Disposal', 'DISPOSE'), ('Disposal', 'Enquiry'), ('Disposal', 'Get'),
  ('Disposal', 'NormalAccess'), ('Disposal', 'Update'),
  ('ECOMAmend', 'ECOMAmend'),
  ('ECOMIssuance', 'ECOMIssuance'),
  ('ECOMSalesReturn', 'ECOMSalesReturn'),
  ('FreePairing', 'FreePairing'),
  ('FullStockTake', 'STFULL'),
  ('Generate', 'Generate'),
  ('GIAmend', 'GIAmend'),
  ('GIIssuance', 'GIIssuance'),
  ('GoodsReceived', 'Update'),
  ('GoodsReceivedByLocation', 'View'),
  ('GS1Pairing', 'GS1PAIR'),
  ('Inbound', 'Create'), ('Inbound', 'READ'), ('Inbound', 'Update'),
  ('INBOUND_TO_PRILENOR', 'INBOUND'),
  ('integration', 'read'), ('integration', 'Write'),
  ('IntegrationTransfer', 'Update'),
  ('INVENTORY', 'GET'), ('INVENTORY', 'INVENTORY_CONFIG'), ('INVENTORY', 'Update'), ('INVENTORY', 'UpdateInventory'),
  ('InventoryPicking', 'View'),
  ('InventoryTransfer', 'TRANSFER'),
  ('InventoryTransferPutaway', 'TIPUT'),
  ('Issuance', 'action'), ('Issuance', 'Create'), ('Issuance', 'Issuance'), ('Issuance', 'ISSUE'),
  ('Issuance', 'MOBILE'), ('Issuance', 'PUT'), ('Issuance', 'Update'), ('Issuance', 'view'),
  ('Issue', 'ISSUE'),
  ('Item', 'EditData'), ('Item', 'Read'),
  ('JALNOTO_Receiving', 'Retrieve'), ('JALNOTO_Receiving', 'Update'),
  ('JALNOTOMergeSplit', 'Post'),
  ('KanbanLending', 'Transfer'),
  ('License', 'LICENSE'),
  ('Loan', 'CHARGEOUT'), ('Loan', 'ReceiveBack'),
  ('LoanReturn', 'ChargeOut'), ('LoanReturn', 'LoanReturn'), ('LoanReturn', 'Update'),
  ('LOGIN', 'READ'),
  ('LpnGenerate', 'LpnGenerate'),
  ('MarkAsSold', 'MarkAsSold'),
  ('MarkSold', 'MarkSold'), ('MarkSold', 'Sales'),
  ('MasterData', 'Api'), ('MasterData', 'Edit'), ('MasterData', 'Update'),
  ('MasterDataController_DisposalReasons', 'Create'),
  ('MasterDataRegion', 'Access'),
  ('Merge', 'MERGE'),
  ('MergeSplit', 'MergeSplit'),
  ('Migration', 'Migrate'), ('Migration', 'Migration'), ('Migration', 'MIGRATION_CONFIG'),
  ('MigrationV3', 'MigrationV3'),
  ('MLB', 'Mlb'),
  ('MovementStockTake', 'STQUERY'),
  ('Nike', 'Nike'),
  ('OldStockTake', 'STOCKTAKE'),
  ('Order', 'Create'), ('Order', 'Get'), ('Order', 'Retrieve'), ('Order', 'Update'),
  ('OrderManagement', 'Retrieve'),
  ('Orders', 'Receiving'),
  ('OutboundTransfer', 'Transfer'),
  ('OutletRPOAmend', 'OutletRPOAmend'),
  ('OutletRPOIssuance', 'OutletRPOIssuance'),
  ('Pack', 'Pack'),
  ('Packing', 'Packing'),
  ('Pairing', 'Create'), ('Pairing', 'Import'), ('Pairing', 'Pairing'),
  ('PairingEpc', 'PairingLpn'),
  ('PairingLpn', 'PairingEpc'),
  ('Pallet', 'C'), ('Pallet', 'Pallet'),
  ('Palletize', 'PUT'),
  ('PickAndPack', 'PickAndPack'),
  ('Picking', 'Create'), ('Picking', 'CreateShipmentOrder'),
  ('Picking', 'Edit'), ('Picking', 'GET'), ('Picking', 'GetAllPickingOrders'), ('Picking', 'INTEGRATION'),
  ('Picking', 'PickAdd'), ('Picking', 'Picking'), ('Picking', 'PULL'), ('Picking', 'PUT'), ('Picking', 'Read'), ('Picking', 'Update'),
  ('Picking', 'UpdatePickingOrder'), ('Picking', 'UpdatePickingSerial'), ('Picking', 'View'),
  ('PickingController', 'Put'),
  ('PickingPairing', 'PICK'),
  ('POASNReceipt', 'Create'),
  ('POSReceiving', 'POSRCV'), ('POSReceiving', 'PosReceiving'),
  ('PosUpdate', 'Add'), ('PosUpdate', 'InventoryIn'),
  ('Product', 'UPDATE'),
  ('ProductAssortmentPairing', 'ProductAssortmentPairing'),
  ('Putaway', 'Pick'), ('Putaway', 'PUSH'), ('Putaway', 'PUT'), ('Putaway', 'Putaway'), ('Putaway', 'PUTAWAY_PTW'),
  ('Putaway', 'Update'),
  ('Quarovo_Item_Master', 'Create'),
  ('RDOAmend', 'RDOAmend'),
  ('RDOIssuance', 'RDOIssuance'),
  ('REC', 'REC'),
  ('Receive', 'Update'),
  ('ReceivePairing', 'RECEIVE'),
  ('Receiving', 'Access'), ('Receiving', 'ADD'), ('Receiving', 'AppAccess'), ('Receiving', 'ASN'),
  ('Receiving', 'Complete'), ('Receiving', 'Create'), ('Receiving', 'CreateOrUpdate'), ('Receiving', 'Edit'),
  ('Receiving', 'Get'), ('Receiving', 'Normal'), ('Receiving', 'POST'), ('Receiving', 'Query'),
  ('Receiving', 'Read'), ('Receiving', 'Receive'), ('Receiving', 'ReceiveAdd'), ('Receiving', 'Receiving'),
  ('Receiving', 'RECEIVING_RCV'), ('Receiving', 'SendSerializedPutaway'), ('Receiving', 'Update'),
  ('Receiving', 'UpdateDeliveryOrderReceiving'), ('Receiving', 'V'), ('Receiving', 'View'), ('Receiving', 'W'),
  ('ReceivingAmend', 'ReceivingAmend'),
  ('ReceivingBRIDENIX', 'Create'),
  ('ReceivingPutaway', 'RCVPUT'), ('ReceivingPutaway', 'ReceivingPutaway'),
  ('Register', 'Register'),
  ('Repack', 'REPACK'),
  ('Return', 'Return'),
  ('ReturnItem', 'Read'),
  ('ReturnReceiving', 'RTRCV'),
  ('ReturnToCustomer', 'RTC'),
  ('Rfid_Raw_API', 'API'),
  ('RfidQuery', 'RFIDQUERY'),
  ('Sales', 'Transfer'),
  ('SalesOrder', 'Write'),
  ('SalesReturn', 'SalesReturn'), ('SalesReturn', 'Update'), ('SalesReturn', 'View'),
  ('SellerReturn', 'SellerReturn'),
  ('SERIAL', 'GET'), ('SERIAL', 'Read'), ('SERIAL', 'Update'), ('SERIAL', 'View'),
  ('Serials', 'GetAll'),
  ('SkuSearch', 'SKUSEARCH'),
  ('SkuStockTake', 'STSKU'),
  ('Sold', 'PreSold'),
  ('SpeedTest', 'Query'),
  ('Split', 'C'),
  ('SplitPairing', 'STGSPLTPR'),
  ('Standard', 'Change'), ('Standard', 'Upd'), ('Standard', 'Update'),
  ('StandardMerge', 'STGMERGE'),
  ('StandardSold', 'SOLD'),
  ('StandardSplit', 'STGSPLIT'),
  ('STOAmend', 'STOAmend'),
  ('Stock', 'Adjustment'),
  ('STOCK_PROCESSING', 'FRONT_END_CONFIG'),
  ('Stock_Take', 'GET'), ('Stock_Take', 'Update'),
  ('STOCK_TRANSFER', 'FRONT_END_LIST'),
  ('StockCount', 'Access'), ('StockCount', 'Update'), ('StockCount', 'View'),
  ('StockFreePutawayApi', 'Update'),
  ('StockMovement', 'MobileView'),
  ('StockPutawayApi', 'Update'), ('StockPutawayApi', 'View'),
  ('StockReceivingApi', 'Create'),
  ('StockReceivingPairingApi', 'Pair'),
  ('StockTake', 'ApiRead'), ('StockTake', 'Stocktake'), ('StockTake', 'Update'),
  ('STOIssuance', 'STOIssuance'),
  ('SubWhTransfer', 'SubWhTransfer'),
  ('Sync', 'LocalSync'), ('Sync', 'Read'), ('Sync', 'SYNC'),
  ('TAG_CONVERSION', 'TAG_CONVERSION_TRANSACTIONS'),
  ('TagControl', 'Update'),
  ('TagConversion', 'TagConversion'),
  ('Transaction', 'Create'),
  ('Transfer', 'Post'), ('Transfer', 'Transfer'), ('Transfer', 'TransferReceive'), ('Transfer', 'View'),
  ('TransferIssuanceController', 'Create'),
  ('TransferPairing', 'TransferPairing'), ('TransferPairing', 'TRPAIR'),
  ('TransferPick', 'TransferPick'),
  ('TransferPicking', 'TRANSFERPICKING'),
  ('TransferPutaway', 'TransferPutaway'),
  ('TransferReceiving', 'Transfer'), ('TransferReceiving', 'TransferReceiving'),
  ('TransferToProduction', 'TransferToProduction'),
  ('UTILITIES', 'UTILITIES_TRANSACTIONS'),
  ('V1_Sync_Bin', 'Create'),
  ('V2_HHT_AdjustmentController', 'Adjustment'),
  ('V2_ISSUANCE', 'V2_MOBILE'),
  ('v2_Standard_Sync', 'GET'),
  ('V_Transfer_Order_TXR', 'Create'),
  ('VendorReturn', 'VENDORRTN'),
  ('VS', 'VS'),
  ('VTransferOrderTXR', 'Create'),
  ('Warehouse', 'Create'), ('Warehouse', 'View'),
  ('WHRPOAmend', 'WHRPOAmend'),
  ('WHRPOIssuance', 'WHRPOIssuance'),
  ('WMS_DiscrepancyReceiving', 'Access_Mobile'),
  ('WriteOff', 'Update'),
  ('WRITEOFFORDER', 'OVERRIDE');

INSERT INTO `a_module` (`CompanyId`, `Name`, `Controller`, `EnableAltName`, `IsHHT`, `IsActive`, `CreatedBy`, `CreatedDate`)
SELECT 1, r.`Controller`, r.`Controller`, 0, 1, 1, 1, NOW()
FROM (SELECT MIN(`Controller`) AS `Controller` FROM `seed_right` GROUP BY `Controller`) r
WHERE NOT EXISTS (SELECT 1 FROM `a_module` m WHERE m.`CompanyId` = 1 AND m.`IsActive` AND m.`Controller` = r.`Controller`);

INSERT INTO `a_action` (`CompanyId`, `ModuleId`, `Name`, `Description`, `IsPublic`, `IsActive`, `CreatedBy`, `CreatedDate`)
SELECT 1, m.`ModuleId`, r.`Action`, r.`Action`, 0, 1, 1, NOW()
FROM `seed_right` r
INNER JOIN `a_module` m ON m.`ModuleId` = (SELECT MIN(m2.`ModuleId`) FROM `a_module` m2
                                           WHERE m2.`CompanyId` = 1 AND m2.`IsActive` AND m2.`Controller` = r.`Controller`)
WHERE NOT EXISTS (SELECT 1 FROM `a_action` a WHERE a.`ModuleId` = m.`ModuleId` AND a.`Name` = r.`Action`);

INSERT INTO `a_user_action` (`UserGroupId`, `ActionId`, `IsActive`, `CreatedBy`, `CreatedDate`)
SELECT 1, a.`ActionId`, 1, 1, NOW()
FROM `seed_right` r
INNER JOIN `a_module` m ON m.`ModuleId` = (SELECT MIN(m2.`ModuleId`) FROM `a_module` m2
                                           WHERE m2.`CompanyId` = 1 AND m2.`IsActive` AND m2.`Controller` = r.`Controller`)
INNER JOIN `a_action` a ON a.`ActionId` = (SELECT MIN(a2.`ActionId`) FROM `a_action` a2
                                           WHERE a2.`ModuleId` = m.`ModuleId` AND a2.`Name` = r.`Action`)
WHERE NOT EXISTS (SELECT 1 FROM `a_user_action` ua WHERE ua.`UserGroupId` = 1 AND ua.`ActionId` = a.`ActionId` AND ua.`IsActive`);

DROP TEMPORARY TABLE `seed_right`;
