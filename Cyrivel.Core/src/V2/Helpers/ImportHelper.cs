/*
 * Imports users from an uploaded .xls sheet named "Sheet1" into the user table and returns a
 * per-row text log in an ExportResult. The expected column count depends on whether the company
 * has unit cost and unit price viewing enabled. Each data row has its entity, warehouse and user
 * group codes resolved to active records. It then either creates a user with a login token or
 * updates the user that already has the same username. Each row is saved on its own, so rows that
 * succeed stay saved even when later rows fail.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using System;
using System.Collections;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Web;

namespace Cyrivel.Core.V2.Helpers
{
    public class ImportHelper
    {
        /// <summary>
        /// Success is false only when no file is given, the extension is not .xls, or saving or
        /// parsing the file throws. Once the rows have been processed it is true, even if every row
        /// failed, and the row outcomes are in Message.
        /// </summary>
        public static ExportResult ImportUser(HttpPostedFileBase file, string filePath, int userID, int companyId)
        {
            ExportResult invOJ = new ExportResult();
            CyrivelDataEntities db = new CyrivelDataEntities();
            invOJ.Success = false;
            invOJ.Message = "Uploading failed";

            // These two company settings decide how many columns a row must have and which
            // trailing columns hold the cost and price flags, so they are read once, before any
            // row is parsed.
            bool enableUnitCost = AclHelper.GetEnableUnitCost(companyId);
            bool enableUnitPrice = AclHelper.GetEnableUnitPrice(companyId);
            if (file != null && file.ContentLength > 0)
            {
                // The extension is lowercased, so "report.XLS" passes, while ".xlsx" and ".csv"
                // files are rejected before anything is written to disk.
                if (Path.GetExtension(file.FileName).ToLower() != ".xls")
                {
                    invOJ.Message = "Only XLS files are supported.";

                    return invOJ;
                }
                try
                {
                    // Path.GetFileName keeps only the name part of the client-supplied file name,
                    // so the upload is always written directly inside filePath.
                    string fileName = Path.GetFileName(file.FileName);
                    string filePathName = Path.Combine(filePath, fileName);
                    file.SaveAs(filePathName);

                    int totrows = 0;
                    int countInserted = 0;
                    int countError = 0;

                    string errorMessageStr = string.Empty;

                    ExcelHelper excelParse = new ExcelHelper();

                    // Each element of the result is one sheet row as an ArrayList of cell values,
                    // and the header row is included.
                    var line = excelParse.Parser(filePathName,null,"Sheet1");

                    
                    int ctr = line.Count;
                    if (ctr > 0)
                    {
                        // The counter is the 1-based row number used in log messages. It rises for
                        // every row, including the header and rows that fail, so log numbers match
                        // sheet rows.
                        int xx = 1;

                        foreach (ArrayList temp in line)
                        {
                            totrows++;
                            // Failures inside one row are caught below and counted, and the loop
                            // moves on to the next row.
                            try
                            {
                                int colCount = 0;

                                // There are nine fixed columns plus one for each enabled flag.
                                // With both enabled, a row needs 11 cells. With only unit price
                                // enabled, it needs 10. With neither, it needs 9.
                                if (enableUnitCost & enableUnitPrice)
                                {
                                    colCount = 11;
                                }
                                else if (enableUnitCost | enableUnitPrice)
                                {
                                    colCount = 10;
                                }
                                else
                                {
                                    colCount = 9;
                                }

                                if (temp.Count != colCount)
                                {
                                    errorMessageStr += "\n[ERROR] Column out of range, please follow the format. (To view the format, click * Dowload Template *)";
                                }
                                else
                                {
                                    // Row 1 is the template header and is skipped, but only after
                                    // it has passed the column-count check above.
                                    if (xx != 1)
                                    {

                                        string username = temp[0].ToString().Trim();
                                        string password = temp[1].ToString().Trim();
                                        string firstname = temp[2].ToString().Trim();
                                        // Only the username and password are mandatory text
                                        // fields. An empty first name falls back to the username,
                                        // and empty last name, mobile number or email are stored
                                        // as "-".
                                        if (string.IsNullOrEmpty(firstname))
                                        {
                                            firstname = username;
                                        }
                                        string lastName = temp[3].ToString().Trim();
                                        if (string.IsNullOrEmpty(lastName))
                                        {
                                            lastName = "-";
                                        }
                                        string mobileno = temp[4].ToString().Trim();
                                        if (string.IsNullOrEmpty(mobileno))
                                        {
                                            mobileno = "-";
                                        }
                                        string email = temp[5].ToString().Trim();
                                        if (string.IsNullOrEmpty(email))
                                        {
                                            email = "-";
                                        }
                                        string usergroup = temp[6].ToString();
                                        string entity = temp[7].ToString();
                                        string warehouse = temp[8].ToString();
                                        
                                        // The flags default to "No", so a disabled column never
                                        // fails the required-field check. The trailing column
                                        // positions shift with the settings: with only unit price
                                        // enabled, the price flag is read from index 9, not 10.
                                        string allowCost = "No";
                                        string allowPrice = "No";

                                        if (enableUnitCost & enableUnitPrice)
                                        {
                                            allowCost = temp[9].ToString();
                                            allowPrice = temp[10].ToString();
                                        }
                                        else if(enableUnitCost && !enableUnitPrice)
                                        {
                                            allowCost = temp[9].ToString();
                                        }
                                        else if(!enableUnitCost & enableUnitPrice)
                                        {
                                            allowPrice = temp[9].ToString();
                                        }


                                        a_entity companyEntity = null;
                                        a_warehouse warehouseEntity = null;
                                        a_user_group userGroupEntity = null;


                                        if (string.IsNullOrEmpty(entity) == false)
                                        {
                                            // Only active records match. The lookups use the raw,
                                            // untrimmed cell text.
                                            companyEntity = db.a_entity.FirstOrDefault(s => s.Code == entity && s.IsActive == true);
                                        }
                                        if (string.IsNullOrEmpty(warehouse) == false)
                                        {
                                            // The warehouse must also belong to the entity named
                                            // in the same row. For example, warehouse "W1" under
                                            // entity "B" is not found when the row says entity
                                            // "A", and the row is then reported as missing data.
                                            warehouseEntity = db.a_warehouse.FirstOrDefault(s => s.Code == warehouse && s.IsActive == true && s.a_entity.Code == entity);
                                        }
                                        if (string.IsNullOrEmpty(usergroup) == false)
                                        {
                                            userGroupEntity = db.a_user_group.FirstOrDefault(s => s.Code == usergroup && s.IsActive == true);
                                        }


                                        // A row is written only when every code resolved to an
                                        // active record. A row whose code is unknown or inactive
                                        // gets the same "Missing Fields Data" message as a row
                                        // with a blank cell.
                                        if (string.IsNullOrEmpty(username) == false
                                            && string.IsNullOrEmpty(password) == false
                                            && companyEntity != null
                                            && userGroupEntity != null
                                            && warehouseEntity != null
                                            && string.IsNullOrEmpty(allowCost) == false
                                            && string.IsNullOrEmpty(allowPrice) == false)
                                        {


                                            // Existing users are matched by username alone, with
                                            // no entity or company filter.
                                            a_user user = db.a_user.FirstOrDefault(x => x.Username == username);

                                            if (user == null)
                                            {
                                                user = new a_user();
                                                user.Username = username;
                                                // The password is stored only through
                                                // UtilitiesHelper.Encrypt and only for new users.
                                                // Updating an existing user leaves its password
                                                // unchanged.
                                                user.Password = UtilitiesHelper.Encrypt(password);
                                                user.FirstName = firstname;
                                                user.LastName = lastName;
                                                user.MobileNo = mobileno;
                                                user.Email = email;
                                                user.EntityId = companyEntity.EntityId;
                                                user.WarehouseId = warehouseEntity.WarehouseId;
                                                user.UserGroupId = userGroupEntity.UserGroupId;
                                                user.IsActive = true;

                                                // Only the exact text "Yes" grants the view
                                                // permission. "yes", "Y" or "No" all store false.
                                                user.AllowUnitCostView = allowCost == "Yes" ? true : false;
                                                user.AllowUnitPriceView = allowPrice == "Yes" ? true : false;
                                                user.NeedReset = false;
                                                user.EpcTag = "";
                                                user.CreatedBy = userID;
                                                user.CreatedDate = DateTime.Now;
                                                db.a_user.Add(user);
                                                // The user is saved before the token is built,
                                                // because GetToken is passed user.UserId, which must
                                                // hold the saved user's key.
                                                db.SaveChanges();

                                                a_user_token token = TokenHelper.GetToken(user.UserId, 9999, DateTime.Now, true, 9999,
                                                    autoOutAllowed: true,
                                                    lastAccessed: DateTime.Now,
                                                    firstLogin: true,
                                                    loginDate: DateTime.Now,
                                                    accessTag: "Auto Created");

                                                // The token is tagged with the importing company,
                                                // taken from the method argument rather than from
                                                // the row's entity.
                                                token.CompanyId = companyId;
                                                db.a_user_token.Add(token);
                                                db.SaveChanges();

                                                countInserted++;
                                                errorMessageStr += "\nRow: " + xx + " [INSERTED] Data Successfully Uploaded";

                                            }

                                            else
                                            {
                                                // An update changes profile, placement and
                                                // permission fields only. It leaves username,
                                                // password, IsActive, NeedReset and the token
                                                // untouched.
                                                user.FirstName = firstname;
                                                user.LastName = lastName;
                                                user.MobileNo = mobileno;
                                                user.Email = email;
                                                user.EntityId = companyEntity.EntityId;
                                                user.WarehouseId = warehouseEntity.WarehouseId;
                                                user.UserGroupId = userGroupEntity.UserGroupId;
                                                user.AllowUnitCostView = allowCost == "Yes" ? true : false;
                                                user.AllowUnitPriceView = allowPrice == "Yes" ? true : false;
                                                user.UpdatedBy = userID;
                                                user.UpdatedDate = DateTime.Now;
                                                // Marking the entry Modified makes SaveChanges write
                                                // all of the user's columns, not just the ones
                                                // assigned here.
                                                db.Entry(user).State = EntityState.Modified;
                                                db.SaveChanges();

                                                // Updates are added to the same counter as inserts.
                                                countInserted++;
                                                errorMessageStr += "\nRow: " + xx + " [UPDATED] Data Successfully Updated ";
                                            }
                                            if (countInserted > 0)
                                            {
                                                invOJ.Message = "Upload successful";

                                            }
                                        }
                                        else
                                        {
                                            countError++;
                                            errorMessageStr += "\nRow: " + xx + " [ERROR] Missing Fields Data ";
                                        }
                                    }
                                }
                            }
                            catch (Exception txt)
                            {
                                countError++;
                                // The row number and exception text are wrapped by
                                // NotificationHelper.Error and appended to the same log as the
                                // plain-text row messages.
                                errorMessageStr += NotificationHelper.Error("<br>Row : " + xx + "[ERROR]: " + txt.Message + "</b>");
                            }
                            xx++;
                        }

                    }
                    else
                    {
                        if (ctr == 1 || ctr < 1)
                        {
                            errorMessageStr += "No content inside the file";
                        }
                    }

                    // The accumulated row log becomes the returned message, replacing any message
                    // set earlier.
                    invOJ.Message = errorMessageStr;
                    invOJ.Success = true;
                    return invOJ;
                }
                catch (Exception ex)
                {
                    invOJ.Message = NotificationHelper.Error(ex.Message);
                    return invOJ;
                }
            }
            else
            {
                invOJ.Message = NotificationHelper.Error("No file is selected.");
                return invOJ;
            }
        }
    }
}
