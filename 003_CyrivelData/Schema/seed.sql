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
--   The user group ADMIN holds the actions below (module Controller + action Name, as
--   AclHelper.hasApiAccess checks them): Data/Read, Data/View, Item/EditData, Item/Read,
--   Warehouse/Create, Warehouse/View, MasterData/Update, MasterData/Edit, MasterData/Api.
--   Further modules can be made with POST api/v1/Data/GenerateModules.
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
