/*
 * Static helpers behind access control and per-company settings, where each database method opens
 * its own CyrivelDataEntities context instead of sharing one. The permission checks hasAccess,
 * hasApiAccess and hasPermission first register the requested controller and action as a_module
 * and a_action rows through InsertModule and InsertAction, so new actions appear in the rights
 * tables the first time they are hit. They then grant everything to users with an a_system_admin
 * row and otherwise look for an active a_user_action grant for the user's group. Company seeding
 * (InsertAllControllerActions, ReconcileCustomField, ReconcileSystemParameter) inserts only
 * missing rows and never updates existing ones. The remaining members resolve ids to codes, names,
 * flags, warehouse and SKU lists, mostly returning an empty string, 0 or false when nothing
 * matches, plus a few readers that create a system parameter row on first use.
 */
using JsonDataClass;
using Cyrivel.Core;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Data.Entity.Core.Objects;
using System.Transactions;
using System.Data.SqlClient;

using System.Security.Cryptography;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Data;
using System.Text.RegularExpressions;
using System.Net.Http;
using Newtonsoft.Json;
using System.Web.Security;
using Controller = Microsoft.AspNetCore.Mvc.ControllerBase;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Its code keeps no instance state: every member is static, and callers use them without
    /// creating an instance.
    /// </summary>
    public class AclHelper
    {
        /// <summary>
        /// Static auto-properties, so a single value is shared process-wide by every request and
        /// thread that touches this class.
        /// </summary>
        public static bool UpdateApkOnline { get; set; }
        public static string UpdateApkUrl { get; set; }
        public static string UpdateApkUrl2 { get; set; }

        /// <summary>
        /// Registers every public controller action in this assembly as module and action rows for
        /// compId, but only when the signed-in user is a super admin; for anyone else it does
        /// nothing. Each pair goes through InsertModule and InsertAction, so running it again adds
        /// only the actions that are new since the last run.
        /// </summary>
        public static void InsertAllControllerActions(IPrincipal user, int compId)
        {
            if (AclHelper.IsSuperAdmin(user.Identity.Name))
            {
                // GetExecutingAssembly is the assembly holding this helper, so only controllers
                // compiled into it are scanned. The query keeps types assignable to
                // ControllerBase, takes their public instance methods declared on the type itself
                // (inherited ones are excluded by DeclaredOnly), drops compiler-generated methods,
                // and sorts by controller then action; the ReturnType and Attributes columns it
                // builds are not read by the loop.
                var assembly = Assembly.GetExecutingAssembly();

                //CHECK AND UPDATE AUTH MODULE AND ACTIONS START
                var controllerActionList = assembly.GetTypes()
                    .Where(type => typeof(Controller).IsAssignableFrom(type)).SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)).Where(m => !m.GetCustomAttributes(typeof(CompilerGeneratedAttribute), true).Any()).Select(x => new { Controller = x.DeclaringType.Name, Action = x.Name, ReturnType = x.ReturnType.Name, Attributes = String.Join(",", x.GetCustomAttributes().Select(a => a.GetType().Name.Replace("Attribute", ""))) }).OrderBy(x => x.Controller).ThenBy(x => x.Action).ToList();

                // Overloaded actions share one name, so they map to a single a_action row because
                // InsertAction skips names that already exist in the module.
                foreach (var item in controllerActionList)
                {
                    // Replace strips every occurrence of "Controller", so "StockCountController"
                    // becomes "StockCount", matching the controller name that hasAccess later
                    // looks up. The user id is resolved from the username again on each iteration.
                    int moduleId = AclHelper.InsertModule(compId, item.Controller.Replace("Controller", ""), AclHelper.GetUserId(user.Identity.Name));
                    // moduleId comes from the line above, which returns the existing module's id
                    // or the id of the row it just created, so the action is always attached to a
                    // saved module.
                    AclHelper.InsertAction(compId, moduleId, item.Action, AclHelper.GetUserId(user.Identity.Name));
                }
                //CHECK AND UPDATE AUTH MODULE AND ACTIONS END
            }
        }

        /// <summary>
        /// Get-or-create for a module row keyed by company and controller name; returns the
        /// ModuleId either way. New modules start active, top-level (no parent), with display order
        /// 0 and no icon, and use the controller name as their display name too.
        /// </summary>
        public static int InsertModule(int compId, string controller, int userId)
        {
            var db = new CyrivelDataEntities();
            int mId = 0;
            // Matching is by exact Controller value within the company; case sensitivity is left
            // to the database comparison.
            var mod = db.a_module.Where(x => x.CompanyId == compId && x.Controller == controller).FirstOrDefault();
            if (mod == null)
            {
                a_module modobj = new a_module
                {
                    CompanyId = compId,
                    Name = controller,
                    Controller = controller,
                    DisplayOrder = 0,
                    ParentModuleId = null,
                    IconCSS = null,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                };
                db.a_module.Add(modobj);
                // SaveChanges must run before ModuleId is read: the key is generated by the
                // database and copied back onto modobj by Entity Framework during the save, so
                // reading it earlier would give 0.
                db.SaveChanges();
                mId = modobj.ModuleId;
            }
            else
            {
                mId = mod.ModuleId;
            }

            return mId;
        }

        /// <summary>
        /// Adds an a_action row for the module unless one with the same name already exists for
        /// that module and company. New actions are created public and active.
        /// </summary>
        public static void InsertAction(int compId, int moduleId, string actionName, int userId)
        {
            using (var db = new CyrivelDataEntities())
            {
                // Both sides are lowered, so "index" and "Index" count as the same action and only
                // the first spelling seen is stored.
                bool a = db.a_action.Any(m => m.ModuleId == moduleId && m.Name.ToLower() == actionName.ToLower() && m.CompanyId == compId);
                if (!a)
                {
                    a_action actionobj = new a_action
                    {
                        CompanyId = compId,
                        ModuleId = moduleId,
                        Name = actionName,
                        IsPublic = true,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    db.a_action.Add(actionobj);
                    // Saved per action because this context is disposed at the end of the using
                    // block.
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Seeds one a_custom_field row per listed table for compId, skipping tables the company
        /// already has; existing rows keep their description and enable flag even if the table
        /// below differs.
        /// </summary>
        public static void ReconcileCustomField(int compId)
        {
            var db = new CyrivelDataEntities();
            
            // Each row is table name, display description, and an enable flag written as "Yes" or
            // another word; all listed rows currently use "Yes".
            string[,] custarr = new string[,]
            {
                { "a_bin", "Bin", "Yes" },
                { "a_company", "Company", "Yes"},
                { "a_customer", "Customer", "Yes"},
                { "a_dispose_reason", "Disposal Reason", "Yes"},
                { "a_entity", "Entity", "Yes"},
                { "a_entity_group", "Entity Group", "Yes"},
                { "a_item_brand", "Item Brand", "Yes" },
                { "a_item_group", "Item Group", "Yes" },
                { "a_item_master", "Item Master", "Yes" },
                { "a_region", "Region", "Yes"},
                { "a_user", "User", "Yes"},
                { "a_vehicle", "Vehicle", "Yes"},
                { "a_vendor", "Vendor", "Yes"},
                { "a_warehouse", "Warehouse", "Yes"},
                { "a_zone", "Zone", "Yes" }
            };
            
            for (var i = 0; i < custarr.GetLength(0); i++)
            {
                string database_name = custarr[i, 0];

                // Existence is checked per table name within the company, so running this again
                // inserts nothing for tables already present.
                bool a = db.a_custom_field.Any(m => m.Database == database_name && m.CompanyId == compId);
                if (!a)
                {
                    // EnableCustomField becomes true only when the third column equals "yes"
                    // ignoring case, so "Yes" gives true and any other text gives false.
                    a_custom_field detailobj = new a_custom_field
                    {
                        CompanyId = compId,
                        Database = custarr[i, 0],
                        Description = custarr[i, 1],
                        EnableCustomField = (custarr[i, 2].ToLower() == "yes" ? 1 : 0) == 1 ? true : false
                    };
                    db.a_custom_field.Add(detailobj);
                    // Saving inside the loop commits each row as soon as it is built, so a failure
                    // partway keeps the rows already added.
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Seeds default system parameters for compId, adding only names the company does not have
        /// yet; existing values are never overwritten. Each default is parsed from text into the
        /// value column that matches its type code.
        /// </summary>
        public static void ReconcileSystemParameter(int compId)
        {
            var db = new CyrivelDataEntities();
            // Columns are parameter name, numeric type code and default value as text; the type
            // code decides which typed column receives the value.
            string[,] sysarr = new string[,] {
                { "DeliveryOrderFormat", "2", "yyyyMMcccc" },
                { "DeliveryOrderPrefix", "2", "DO" },
                { "DiscrepancyPrefix", "2","DCP"},
                { "DisposalCancelThreshold", "1","3"},
                { "DisposalPrefix", "2", "DP"},
                { "EnableReceivingCreateButton", "3", "1" },
                { "EnableReceivingGenerateTab", "3", "1" },
                { "EnableReceivingReceivingButton", "3", "1" },
                { "EnableReceivingUploadButton", "3", "1" },
                { "IssuanceKPI", "1", "2" },
                { "OrderCancelThreshold", "1", "3" },
                { "OrderFormat", "2", "yyyyMMcccc" },
                { "OrderPrefix", "2", "ORD" },
                { "PickingFormat", "2", "yyyyMMcccc" },
                { "PickingKPI", "1", "2" },
                { "PickingPrefix","2", "PCK"},
                { "PutawayKPI", "1", "1" },
                { "QualityControlOrderPrefix", "2", "QCO" },
                { "ReceivingCancelThreshold", "1", "-1" },
                { "ReceivingFormat", "2", "yyyyMMcccc" },
                { "ReceivingKPI", "1", "2" },
                { "ReceivingPrefix","2","RCV" },
                { "ReplenishmentAlert", "1", "60" },
                { "ReplenishmentGreen", "1", "10" },
                { "ReplenishmentRed", "1", "10" },
                { "ReplenishmentRed", "1", "10" },
                { "StockCountPrefix", "2", "STK"},
                { "SystemLanguage", "2", "en-GB" },
                { "WarehouseDeliveryOrderPrefix", "2", "DO" },
                { "WarehouseOrderFormat", "2", "yyyyMMcccc" },
                { "WarehouseOrderPrefix", "2", "WORD" },
                { "WarehousePickingFormat", "2", "yyyyMMcccc" },
                { "WarehousePickingPrefix", "2", "WPCK" },
                { "WriteOffCancelThreshold", "1", "3"},
                { "WriteOffPrefix", "2", "WRO" },
                { "AdjustmentPrefix", "2", "ADJ" },
                { "AdjustmentFormat", "2", "yyyyMMcccc" },
            };
            for (var i = 0; i < sysarr.GetLength(0); i++)
            {
                string parameter_name = sysarr[i, 0];
                // Because every insert is saved before the next check, a name listed twice in the
                // table is inserted only once; the second occurrence finds the first.
                bool a = db.a_system_parameter.Any(m => m.Name == parameter_name && m.CompanyId == compId);
                if (!a)
                {
                    a_system_parameter detailobj = new a_system_parameter();
                    detailobj.CompanyId = compId;
                    detailobj.Name = sysarr[i, 0];
                    // short.Parse throws on a non-numeric code, which would stop the loop with the
                    // earlier rows already saved.
                    detailobj.Type = short.Parse(sysarr[i, 1]);
                    // The stored code is compared with the SystemParameterType enum values; any
                    // code that matches none of the three named members falls to the integer
                    // branch.
                    if (detailobj.Type == (int)SystemParameterType.DateTimeType)
                    {
                        // DateTime.Parse uses the current thread culture, so a date default must
                        // be written in a format that culture accepts.
                        DateTime dt = DateTime.Parse(sysarr[i, 2]);
                        detailobj.DateTimeValue = dt;
                    }
                    else if (detailobj.Type == (int)SystemParameterType.BooleanType)
                    {
                        // Only the exact text "1" yields true; "0", "true" or anything else stores
                        // false.
                        detailobj.BitValue = (sysarr[i, 2] == "1" ? 1 : 0) == 1 ? true : false;
                    }
                    else if (detailobj.Type == (int)SystemParameterType.StringType)
                    {
                        detailobj.StringValue = sysarr[i, 2];
                    }
                    else
                    {
                        // The integer branch requires a value that parses as short, from -32768 to
                        // 32767, so "-1" and "60" are accepted but text like "yyyyMMcccc" would
                        // throw.
                        detailobj.IntValue = short.Parse(sysarr[i, 2]);
                    }
                    db.a_system_parameter.Add(detailobj);
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Builds a breadcrumb of module names starting at the module whose Controller equals
        /// activeLink and climbing through ParentModuleId. The list is ordered child first: a
        /// module B under parent A yields ["B", "A"]; no match yields an empty list.
        /// </summary>
        public static List<string> GetModuleParent(string activeLink)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            List<string> moduleNames = new List<string>();
            a_module module = db.a_module.Where(x => x.Controller == activeLink).FirstOrDefault();
            if (module != null)
            {
                moduleNames.Add(module.Name);
                // A ParentModuleId of 0 is treated the same as null, ending the climb.
                if (module.ParentModuleId != null && module.ParentModuleId > 0)
                {
                    // Each level is fetched by the int overload, which recurses the same way; the
                    // parent chain must not loop back on itself or the recursion never ends.
                    moduleNames.AddRange(GetModuleParent(module.ParentModuleId.Value));
                }
            }
            return moduleNames;
        }

        /// <summary>
        /// Find looks in this new context first and then queries by key; a missing id ends the
        /// chain with an empty list.
        /// </summary>
        public static List<string> GetModuleParent(int parentId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            List<string> moduleNames = new List<string>();
            a_module module = db.a_module.Find(parentId);
            if (module != null)
            {
                moduleNames.Add(module.Name);
                if (module.ParentModuleId != null && module.ParentModuleId > 0)
                {
                    moduleNames.AddRange(GetModuleParent(module.ParentModuleId.Value));
                }
            }
            return moduleNames;
        }

        /// <summary>
        /// Decides whether a company may use the system: false for id 0 or an unknown company, true
        /// for a company that does not require a license, and for licensed companies true only when
        /// the decrypted license is unexpired and bound to this machine and the company name.
        /// </summary>
        public static bool IsPaidCompany(int companyID)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            bool result = false;

            // Any attached debugger returns true before the company is even looked up.
            if (Debugger.IsAttached)
            {
                return true;
            }
            if (companyID != 0)
            {
                a_company comp = db.a_company.Find(companyID);
                if (comp != null)
                {
                    if (comp.RequireLicense)
                    {
                        // Decryption runs before the try block, so an exception thrown by Decrypt
                        // is not caught here and reaches the caller.
                        string LicenseString = LicenseManager.HelperLicensing.Decrypt(comp.LicenseKey);

                        // Any failure while splitting, indexing or parsing the license text (for
                        // example fewer than four fields) is swallowed by the empty catch, leaving
                        // result false.
                        try
                        {
                            // The decrypted text is semicolon-separated: expiry date, serial
                            // number, MAC address, site name.
                            var licensearr = LicenseString.Split(';');
                            // Parsed with the en-MY culture, so the expiry is read day-first,
                            // independent of the server's own culture.
                            var expiry = DateTime.Parse(licensearr[0], new CultureInfo("en-MY"));
                            var serialnumber = licensearr[1];
                            var mac = licensearr[2];
                            var site = licensearr[3];

                            // The parsed expiry has no time part, so the license stays valid
                            // through the whole expiry day; on the day after it, Today is greater
                            // and result stays false.
                            if (DateTime.Today <= expiry)
                            {
                                // Both checks must pass: the value from GetMacAddress must contain
                                // the licensed MAC, and the site field must equal the company name
                                // exactly.
                                if (LicenseManager.HelperLicensing.GetMacAddress().Contains(mac) && comp.Name == site)
                                {
                                    result = true;
                                }
                            }
                        }
                        catch
                        { }
                    }
                    else
                    {
                        // Companies with RequireLicense off skip all license parsing.
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The result depends only on whether a company row with compId exists; controllerName does
        /// not take part in the check.
        /// </summary>
        public static bool FeatureEnabled(int compId, String controllerName)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            bool result = false;
            var com = db.a_company.Find(compId);
            if (com != null)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Same rule as FeatureEnabled: true exactly when the company row exists, whatever
        /// controllerName is.
        /// </summary>
        public static bool ApiFeatureEnabled(int compId, String controllerName)
        {
            var db = new CyrivelDataEntities();
            bool result = false;
            var com = db.a_company.Find(compId);
            if (com != null)
            {
                result = true;
            }

            return result;
        }

        #region User Action Right

        /// <summary>
        /// Web permission check for one controller/action pair. It logs the access attempt,
        /// registers the module and action if they are new, then allows system admins outright and
        /// otherwise requires an active a_user_action grant for the user's group on that action
        /// name and controller.
        /// </summary>
        public static bool hasAccess(IPrincipal user, string action, string controller)
        {
            var db = new CyrivelDataEntities();
            // Both ids come from the username; an unknown user resolves to company 0 and user 0.
            int orgId = GetCompanyId(user.Identity.Name);
            int userId = AclHelper.GetUserId(user.Identity.Name);

            LogHelper lh = new LogHelper();
            lh.Username = user.Identity.Name;
            lh.Action = action;
            lh.Controller = controller;
            // HttpContext.Current is only set while an ASP.NET request is being served, so this
            // method must be called from within a request.
            lh.ClientIP = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
            // The log entry is written before any permission decision, so denied attempts are
            // recorded as well as allowed ones.
            lh.Log(orgId, "WebAccess", "Access [User: " + lh.Username + "; Controller: " + controller + "; Action: " + action + "]");

            //CHECK AND UPDATE AUTH MODULE AND ACTIONS START
            Cyrivel.Data.Model.a_module mod = db.a_module.FirstOrDefault(x => x.Controller == controller && x.CompanyId == orgId);
            // Self-registration: every checked action is ensured to exist in the rights tables, so
            // administrators can grant it later even if it was never seeded.
            if (mod != null)
            {
                AclHelper.InsertAction(orgId, mod.ModuleId, action, AclHelper.GetUserId(user.Identity.Name));
            }
            else
            {
                AclHelper.InsertModule(orgId, controller, AclHelper.GetUserId(user.Identity.Name));
                // The module is read back from this method's own context after InsertModule has
                // saved it through a separate context, so the new ModuleId is available here.
                mod = db.a_module.FirstOrDefault(x => x.Controller == controller && x.CompanyId == orgId);
                AclHelper.InsertAction(orgId, mod.ModuleId, action, AclHelper.GetUserId(user.Identity.Name));
            }

            //CHECK AND UPDATE AUTH MODULE AND ACTIONS END
            if (db.a_system_admin.Any(s => s.UserId == userId))
            {
                return true;
            }
            else
            {
                // The group id is carried in the forms-authentication ticket's UserData; a
                // non-forms identity gets group 0, and UserData that is not an integer makes
                // int.Parse throw.
                var groupId = user.Identity is FormsIdentity ? int.Parse(((FormsIdentity)user.Identity).Ticket.UserData) : 0;

                // A single active grant whose action name and owning module controller both match
                // is enough to allow access.
                var check = db.a_user_action.FirstOrDefault(e => e.UserGroupId == groupId && e.a_action.Name == action && e.IsActive == true && e.a_action.a_module.Controller == controller);

                if (check == null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// API permission check by username. Unlike hasAccess it does not log and never creates a
        /// module: the action is registered only when an active module for the controller already
        /// exists in compId. Access requires an active grant for the user's group.
        /// </summary>
        public static bool hasApiAccess(string username, int compId, string action, string controller, string ipAddress)
        {
            using (var db = new CyrivelDataEntities())
            {
                //CHECK AND UPDATE AUTH MODULE AND ACTIONS START
                Cyrivel.Data.Model.a_module mod = db.a_module.FirstOrDefault(x => x.Controller == controller && x.CompanyId == compId && x.IsActive);
                if (mod != null)
                {
                    AclHelper.InsertAction(compId, mod.ModuleId, action, AclHelper.GetUserId(username));
                }
                //CHECK AND UPDATE AUTH MODULE AND ACTIONS END

                string act = action.ToString();
                // The group is read from the user record rather than a ticket; an unknown username
                // gives group 0.
                int groupId = AclHelper.GetUserGroupId(username);
                if (db.a_user_action.FirstOrDefault(e => e.UserGroupId == groupId && (e.a_action.Name == action) && e.IsActive && e.a_action.a_module.Controller == controller) == null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Menu visibility check for a module. Super admins always see it, and their visit also
        /// ensures the Home module has at least an Index action. Others see "Category" modules
        /// always, "Header" modules when any child module has a grant, and other modules when any
        /// action on that controller is granted.
        /// </summary>
        public static bool hasPermission(IPrincipal user, a_module module)
        {
            var db = new CyrivelDataEntities();
            int compId = AclHelper.GetCompanyId(user.Identity.Name);
            if (IsSuperAdmin(user.Identity.Name))
            {
                //CHECK AND UPDATE AUTH MODULE AND ACTIONS START
                a_module homeMod = db.a_module.Where(s => s.CompanyId == compId && s.Controller.Contains("Home") && s.IsActive).FirstOrDefault();
                // homeMod is the first active module in the company whose Controller contains
                // "Home" as a substring, not only an exact "Home" match.
                if (homeMod != null)
                {
                    // Index is seeded only when the module has no actions at all; once any action
                    // exists, nothing is added.
                    if (!db.a_action.Any(s => s.ModuleId == homeMod.ModuleId))
                    {
                        a_action action = new a_action
                        {
                            CompanyId = compId,
                            ModuleId = homeMod.ModuleId,
                            Name = "Index",
                            IsPublic = true,
                            IsActive = true,
                            CreatedBy = AclHelper.GetUserId(user.Identity.Name),
                            CreatedDate = DateTime.Now
                        };
                        db.a_action.Add(action);
                        db.SaveChanges();
                    }
                }
                //CHECK AND UPDATE AUTH MODULE AND ACTIONS END

                return true;
            }
            else
            {
                // Same ticket-based group id as hasAccess, with 0 for a non-forms identity.
                var groupId = user.Identity is FormsIdentity ? int.Parse(((FormsIdentity)user.Identity).Ticket.UserData) : 0;

                // Category entries are shown to everyone without a database check.
                if (module.Controller == "Category")
                {
                    return true;
                }
                else if (module.Controller == "Header")
                {
                    // A header is visible when the group holds an active grant on any action whose
                    // module is a direct child of this header; deeper descendants are not
                    // considered.
                    var checkHeader = db.a_user_action.Any(e => e.UserGroupId == groupId && e.IsActive == true && e.a_action.a_module.ParentModuleId == module.ModuleId);
                    if (checkHeader)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // Any single active grant on any action of this controller makes the whole
                    // module visible.
                    var check = db.a_user_action.FirstOrDefault(e => e.UserGroupId == groupId && e.IsActive == true && e.a_action.a_module.Controller == module.Controller);

                    if (check == null)
                    {
                        return false;
                    }
                }
            }
            // Reached only by the non-admin fallback branch after a grant was found.
            return true;
        }

        #endregion User Action Right

        #region Landing Page

        /// <summary>
        /// Picks the controller a user lands on after login. It starts with "Home", or with
        /// DefaultHomePage plus "/Home" if that parameter is set; if the user's group has no active
        /// grant on the Home controller, it falls back to the first top-level module, in
        /// DisplayOrder, that the group can reach.
        /// </summary>
        public static string LandingPage(int userId)
        {
            var db = new CyrivelDataEntities();
            // Company 1 is used when userId is 0 or negative; otherwise the company comes from the
            // user's entity group.
            int compId = 1;
            if (userId > 0)
            {
                compId = AclHelper.GetCompanyIdByUserId(userId);
            }
            string controllerName = "Home";

            string landingPage = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DefaultHomePage, null, null, null, null);
            if (landingPage != null && !string.IsNullOrEmpty(landingPage))
            {
                // A DefaultHomePage value of "Retail" gives "Retail/Home".
                controllerName = landingPage + "/Home";
            }

            var user = db.a_user.Find(userId);
            if (user != null)
            {
                // The fallback search runs only when the user exists and the group has no active
                // Home grant; otherwise the value chosen above is returned unchanged.
                if (!db.a_user_action.Any(s => s.UserGroupId == user.UserGroupId && s.IsActive && s.a_action.a_module.Controller == "Home"))
                {
                    // Only active, non-handheld, top-level modules are tried, sorted in memory by
                    // DisplayOrder after loading.
                    foreach (a_module mod in db.a_module.Where(s => s.IsActive && !s.IsHHT && s.ParentModuleId == null).ToList().OrderBy(s => s.DisplayOrder))
                    {
                        // A grant on the module itself or on any direct child qualifies; the
                        // returned controller is the module that owns the granted action, which
                        // may be the child rather than the top-level module.
                        var ua = db.a_user_action.Where(s => s.UserGroupId == user.UserGroupId && s.IsActive && (s.a_action.a_module.ParentModuleId == mod.ModuleId || s.a_action.ModuleId == mod.ModuleId)).FirstOrDefault();
                        if (ua != null)
                        {
                            controllerName = ua.a_action.a_module.Controller;
                            break;
                        }
                    }
                }
            }
            return controllerName;
        }

        #endregion Landing Page

        #region Menu

        /// <summary>
        /// acl is handed over as the unexecuted a_user_action set, so it is queried when the caller
        /// enumerates it, while module is loaded into a list right here.
        /// </summary>
        public static MenuModel GetMenuModel()
        {
            var db = new CyrivelDataEntities();

            return new MenuModel() { acl = db.a_user_action, module = db.a_module.ToList() };
        }

        #endregion Menu

        /// <summary>
        /// Counts open receiving orders for a warehouse, and only for the action label "Development
        /// Receiving"; any other label returns 0.
        /// </summary>
        public static int GetActiveOrderCount(string action, int locId)
        {
            var db = new CyrivelDataEntities();
            int ordercount = 0;

            if (action == "Development Receiving")
            {
                // An order counts when it is active and not yet cancelled, closed, received or
                // generated.
                ordercount = db.a_receiving.Where(s => s.WarehouseId == locId && s.IsActive && !s.IsCancelled && !s.IsClosed && !s.IsReceived && !s.IsGenerated).Count();
            }
            return ordercount;
        }
        
        /// <summary>
        /// True for the literal username "rootadmin" without a database lookup, and otherwise only
        /// when the named user has an a_system_admin row; unknown users get false.
        /// </summary>
        public static bool IsSuperAdmin(String username) {
            var db = new CyrivelDataEntities();
            bool result = false;

            if(username == "rootadmin")
            {
                result = true;
            }
            else
            {
                var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.Username == username)));
                if (user != null)
                {
                    if (db.a_system_admin.Any(s => s.UserId == user.UserId))
                    {
                        result = true;
                    }
                }
            }

                


            return result;
        }

        /// <summary>
        /// Returns the company's EnableUserSKUChecking flag, or false when compid matches no
        /// company.
        /// </summary>
        public static bool EnableUserSKUChecking(int compid)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var com = db.a_company.Find(compid);
            if(com != null)
            {
                result = com.EnableUserSKUChecking;
            }
            
            return result;
        }

        /// <summary>
        /// Returns the company's EnableWarehouseSku flag, or false when compid matches no company.
        /// </summary>
        public static bool EnableWarehouseSku(int compid)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var com = db.a_company.Find(compid);
            if (com != null)
            {
                result = com.EnableWarehouseSku;
            }

            return result;
        }

        /// <summary>
        /// True only for a company whose Code equals "demo" ignoring case, so "DEMO" qualifies; a
        /// null or empty code and an unknown company both give false.
        /// </summary>
        public static bool EnableGenerate(int compid)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var com = db.a_company.Find(compid);
            if (com != null)
            {
                if(!string.IsNullOrEmpty(com.Code) && com.Code.ToLower() == "demo")
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Normalises the DashboardType parameter to one of two values: "retail" in any case gives
        /// "Retail", and anything else, including unset, gives "Standard".
        /// </summary>
        public static string GetDashboardType(int compid)
        {
            var db = new CyrivelDataEntities();

            string result = "Standard";
            var dashboardType = StandardHelper.GetSystemParameter<string>(compid, SystemParameter.DashboardType, null, null, null, null);
            if (!string.IsNullOrEmpty(dashboardType))
            {
                if (dashboardType.ToLower() == "retail")
                {
                    result = "Retail";
                }
                else
                {
                    result = "Standard";
                }
            }
            return result;
        }

        #region Get Infomation DB Information
        /// <summary>
        /// The company is reached through the user's entity and its entity group, loaded by
        /// navigation; 0 when the username is not found.
        /// </summary>
        public static int GetCompanyId(String username)
        {
            var db = new CyrivelDataEntities();
            int cid = 0;
            var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.Username == username)));
            if (user != null)
            {
                cid = user.a_entity.a_entity_group.CompanyId;
            }
            return cid;
        }

        /// <summary>
        /// Same lookup path as GetCompanyId, keyed by user id instead of username.
        /// </summary>
        public static int GetCompanyIdByUserId(int userId)
        {
            var db = new CyrivelDataEntities();
            int cid = 0;
            var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.UserId == userId)));
            if (user != null)
            {
                cid = user.a_entity.a_entity_group.CompanyId;
            }
            return cid;
        }

        /// <summary>
        /// Returns a single space, not an empty string, when the user is not found.
        /// </summary>
        public static string GetCompanyName(String username)
        {
            var db = new CyrivelDataEntities();
            string name = " ";
            var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.Username == username)));
            if (user != null)
            {
                name = user.a_entity.a_entity_group.a_company.Name;
            }
            return name;
        }

        /// <summary>
        /// Like GetCompanyName, defaults to a single space when the user is not found.
        /// </summary>
        public static string GetCompanyCode(String username)
        {
            var db = new CyrivelDataEntities();
            string code = " ";
            var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.Username == username)));
            if (user != null)
            {
                code = user.a_entity.a_entity_group.a_company.Code;
            }
            return code;
        }

        /// <summary>
        /// Returns the apk version text. Version 2 always comes from the first active company's
        /// Apk2Version; otherwise the user's warehouse's ApkVersion is preferred and the first
        /// active company's ApkVersion is the fallback.
        /// </summary>
        public static string GetApkVersion(int apkVersionNum = 1, int userId = 0)
        {
            var db = new CyrivelDataEntities();
            string str = "";
            var UserWarehouse = db.a_user.FirstOrDefault(x => x.UserId == userId);
            // A missing user or userId 0 gives warehouse id 0, which routes straight to the
            // company-level version.
            int userWarehouseId = UserWarehouse != null ? UserWarehouse.WarehouseId : 0;

            if (apkVersionNum == 2)
            {
                str = db.a_company.FirstOrDefault(x => x.IsActive).Apk2Version;

            }
            else
            {
                if (userWarehouseId > 0)
                {
                    str = db.a_warehouse.FirstOrDefault(x => x.WarehouseId == userWarehouseId).ApkVersion;
                    // Null and empty warehouse versions fall back to the company version, and so
                    // does a whitespace-only one, because the second check trims it first: "  "
                    // becomes "".
                    if (string.IsNullOrEmpty(str))
                    {
                        str = db.a_company.FirstOrDefault(x => x.IsActive).ApkVersion;
                    }
                    else if (string.IsNullOrEmpty(str.Trim()))
                    {
                        str = db.a_company.FirstOrDefault(x => x.IsActive).ApkVersion;
                    }
                }
                else
                {
                    str = db.a_company.FirstOrDefault(x => x.IsActive).ApkVersion;
                }
            }

            return str;
        }

        /// <summary>
        /// Username to UserId, 0 when not found; the permission methods above rely on this 0
        /// default for unknown users.
        /// </summary>
        public static int GetUserId(string username)
        {
            var db = new CyrivelDataEntities();
            int uid = 0;
            var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.Username == username)));
            if (user != null)
            {
                uid = user.UserId;
            }
            return uid;
        }

        /// <summary>
        /// Username to UserGroupId, 0 when not found.
        /// </summary>
        public static int GetUserGroupId(string username)
        {
            var db = new CyrivelDataEntities();
            int uid = 0;
            var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.Username == username)));
            if (user != null)
            {
                uid = user.UserGroupId;
            }
            return uid;
        }

        /// <summary>
        /// A null uid matches no user, so it returns an empty string.
        /// </summary>
        public static string GetUserName(int? uid)
        {
            var db = new CyrivelDataEntities();
            string username = "";
            var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.UserId == uid)));
            if (user != null)
            {
                username = user.Username;
            }
            return username;
        }

        /// <summary>
        /// Sums GeneratedQty over the active detail lines of a receiving order. The Any check comes
        /// first because a LINQ to Entities Sum over a non-nullable decimal with no rows gets SQL
        /// NULL back and throws; with it, an order without lines returns 0.
        /// </summary>
        public static decimal GetGeneratedQty(long id)
        {
            var db = new CyrivelDataEntities();

            bool has = db.a_receiving_detail.Any(s => s.ReceivingId == id && s.IsActive);
            decimal returnQty = 0;
            if (has)
            {
                returnQty = db.a_receiving_detail.Where(s => s.ReceivingId == id && s.IsActive).Sum(s => s.GeneratedQty);
            }

            return returnQty;
        }

        /// <summary>
        /// Same guarded Sum as GetGeneratedQty, over ReceivedQty.
        /// </summary>
        public static decimal GetReceivedQty(long id)
        {
            var db = new CyrivelDataEntities();

            bool has = db.a_receiving_detail.Any(s => s.ReceivingId == id && s.IsActive);
            decimal returnQty = 0;
            if (has)
            {
                returnQty = db.a_receiving_detail.Where(s => s.ReceivingId == id && s.IsActive).Sum(s => s.ReceivedQty);
            }

            return returnQty;
        }

        #region Get Name

        /// <summary>
        /// Returns the customer's Code, or an empty string when customerId is null or unknown.
        /// </summary>
        public static string GetCustomerName(int? customerId)
        {
            var db = new CyrivelDataEntities();
            string name = "";
            var item = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_customer>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_customer>(db.a_customer, (std => std.CustomerId == customerId)));
            if (item != null)
            {
                name = item.Code;
            }
            return name;
        }

        /// <summary>
        /// Returns the user's WarehouseId, or 0 when the username is not found.
        /// </summary>
        public static int GetUserWarehouseId(String username)
        {
            var db = new CyrivelDataEntities();
            int wid = 0;
            var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.Username == username)));
            if (user != null)
            {
                wid = user.WarehouseId;
            }
            return wid;
        }

        /// <summary>
        /// Same as GetUserWarehouseId, looked up by user id.
        /// </summary>
        public static int GetUserWarehouseIdByUserId(int userId)
        {
            var db = new CyrivelDataEntities();
            int wid = 0;
            var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.UserId == userId)));
            if (user != null)
            {
                wid = user.WarehouseId;
            }
            return wid;
        }

        /// <summary>
        /// Warehouses a user may use in a company. System admins get every active warehouse of the
        /// company; other users get the warehouses their a_user_warehouse_map rows point to, with
        /// duplicates possible if the map repeats a warehouse. hasLocationType adds the rule that
        /// LocationTypeId must be set.
        /// </summary>
        public static List<a_warehouse> GetWarehouseList(int compId, int userId, bool hasLocationType = false)
        {
            var db = new CyrivelDataEntities();

            List<a_warehouse> whlist = new List<a_warehouse>();

            if (!hasLocationType)
            {
                if (db.a_system_admin.Any(s => s.UserId == userId))
                {
                    // The company is matched through the warehouse's entity and entity group
                    // rather than a company column on the warehouse.
                    whlist = System.Linq.Queryable.Where<a_warehouse>(db.a_warehouse, x => x.IsActive && x.a_entity.a_entity_group.CompanyId == compId).ToList();
                }
                else
                {
                    var user = db.a_user.Where(x => x.UserId == userId).FirstOrDefault();
                    if(user != null)
                    {
                        // Each mapped warehouse is loaded through its navigation property as the
                        // loop reads it.
                        var userWhMapList = db.a_user_warehouse_map.Where(s => s.UserId == userId && s.CompanyId == compId).ToList();
                        foreach (var loc in userWhMapList)
                        {
                            whlist.Add(loc.a_warehouse);
                        }
                    }
                }
            }
            else
            {
                if (db.a_system_admin.Any(s => s.UserId == userId))
                {
                    // Same admin query as above plus LocationTypeId != null.
                    whlist = System.Linq.Queryable.Where<a_warehouse>(db.a_warehouse, x => x.IsActive && x.a_entity.a_entity_group.CompanyId == compId && x.LocationTypeId != null).ToList();
                }
                else
                {
                    var user = db.a_user.Where(x => x.UserId == userId).FirstOrDefault();
                    if (user != null)
                    {
                        // The location-type rule is applied to the mapped warehouse inside the
                        // query.
                        var userWhMapList = db.a_user_warehouse_map.Where(s => s.UserId == userId && s.CompanyId == compId && s.a_warehouse.LocationTypeId != null).ToList();
                        foreach (var loc in userWhMapList)
                        {
                            whlist.Add(loc.a_warehouse);
                        }
                    }
                }
            }

            return whlist;
        }


        /// <summary>
        /// Reads a warehouse code with a Dapper query on the context's own connection; null or
        /// non-positive ids return an empty string without touching the database.
        /// </summary>
        public static string GetWarehouseCode(int? WarehouseId)
        {
            var db = new CyrivelDataEntities();
            string code = "";
            // Comparing a null int? with 0 yields false, so a null id skips the query.
            if (WarehouseId > 0)
            {
                // The using block disposes the connection taken from the context, which is not
                // reused after this.
                using (var sqlConnection = db.Database.Connection)
                {
                    // The id is sent as a parameter; QueryFirstOrDefault returns null when no
                    // warehouse has that id.
                    code = sqlConnection.QueryFirstOrDefault<string>(@"select Code from a_warehouse where WarehouseId = @Warehouse",
                        new { Warehouse = WarehouseId });
                }
            }
            return code;
        }

        /// <summary>
        /// Returns the zone code; a null, zero or negative id, or an unknown one, gives an empty
        /// string.
        /// </summary>
        public static string GetZoneCode(int? ZoneId)
        {
            var db = new CyrivelDataEntities();
            string code = "";
            if (ZoneId > 0)
            {
                var zone = db.a_zone.FirstOrDefault(e => e.ZoneId == ZoneId);
                if (zone != null)
                {
                    code = zone.Code;
                }
            }
            return code;
        }

        /// <summary>
        /// Returns the UOM code for an item UOM id, with the same empty-string rule for null,
        /// non-positive or unknown ids.
        /// </summary>
        public static string GetUOMCode(int? UomId)
        {
            var db = new CyrivelDataEntities();
            string code = "";
            if (UomId > 0)
            {
                var uom = db.a_item_uom.FirstOrDefault(e => e.ItemUomId == UomId);
                if (uom != null)
                {
                    code = uom.Code;
                }
            }
            return code;
        }

        /// <summary>
        /// Returns the bin code, with the same empty-string rule for null, non-positive or unknown
        /// ids.
        /// </summary>
        public static string GetBinCode(int? BinId)
        {
            var db = new CyrivelDataEntities();
            string code = "";
            if (BinId > 0)
            {
                var bin = db.a_bin.FirstOrDefault(e => e.BinId == BinId);
                if (bin != null)
                {
                    code = bin.Code;
                }
            }
            return code;
        }

        /// <summary>
        /// Code of an active UOM of the item; with several active UOMs there is no ordering, so
        /// which one is returned is up to the database.
        /// </summary>
        public static string GetItemUOM(int itemMasterId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            string resultVar = "";

            var itemUom = db.a_item_uom.FirstOrDefault(e => e.ItemMasterId == itemMasterId && e.IsActive == true);
            if(itemUom != null)
            {
                resultVar = itemUom.Code;
            }

            return resultVar;
        }

        /// <summary>
        /// Code of the bin behind an active item-bin assignment; as with GetItemUOM, no ordering
        /// picks among several.
        /// </summary>
        public static string GetItemBin(int itemMasterId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            string resultVar = "";

            var itemBin = db.a_item_master_bin.FirstOrDefault(e => e.ItemMasterId == itemMasterId && e.IsActive == true);
            if (itemBin != null)
            {
                resultVar = itemBin.a_bin.Code;
            }

            return resultVar;
        }

        /// <summary>
        /// Returns the printer code, or an empty string for a non-positive or unknown id.
        /// </summary>
        public static string GetPrinterCode(int PrinterId)
        {
            var db = new CyrivelDataEntities();
            string code = "";
            if (PrinterId > 0)
            {
                var printer = db.a_printer.FirstOrDefault(e => e.PrinterId == PrinterId);
                if (printer != null)
                {
                    code = printer.Code;
                }
            }
            return code;
        }

        /// <summary>
        /// The user's own printer when set; otherwise the id of the first active printer found.
        /// </summary>
        public static int GetUserDefaultPrinter(int UserId)
        {
            var db = new CyrivelDataEntities();
            int pid = 0;
            if (UserId > 0)
            {
                var user = db.a_user.FirstOrDefault(e => e.UserId == UserId);
                if (user != null)
                {
                    pid = user.PrinterId != null ? user.PrinterId.Value : db.a_printer.FirstOrDefault(s => s.IsActive).PrinterId;
                }
            }
            return pid;
        }

        /// <summary>
        /// Returns the vehicle Code, or an empty string when vehicleId is null or unknown.
        /// </summary>
        public static string GetVehicleNumber(int? vehicleId)
        {
            var db = new CyrivelDataEntities();
            string code = "";
            var vehicle = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_vehicle>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_vehicle>(db.a_vehicle, (std => std.VehicleId == vehicleId)));
            if (vehicle != null)
            {
                code = vehicle.Code;
            }
            return code;
        }

        /// <summary>
        /// An order's warehouse may change until any active detail line has a received quantity
        /// above 0; unknown orders return true.
        /// </summary>
        public static bool AllowReceivingWarehouseChange(long ReceivingId)
        {
            var db = new CyrivelDataEntities();
            var result = true;

            a_receiving order = db.a_receiving.Find(ReceivingId);
            if (order != null)
            {
                if (order.a_receiving_detail.Any(s => s.IsActive && s.ReceivedQty > 0))
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Decides whether one receiving-serial record can be cancelled; an unknown id returns
        /// true. It is refused when any check below matches, tried in order: the quantities differ,
        /// the serial is inactive or in a busy state, another active serial originates from it, it
        /// has a parent serial, or it is not the newest receiving record for that serial.
        /// </summary>
        public static bool AllowSerialCancellation(long ReceivingSerialId)
        {
            var db = new CyrivelDataEntities();
            var result = true;

            var serial = db.a_receiving_serial.Find(ReceivingSerialId);
            if (serial != null)
            {
                // latest is the most recently created receiving-serial record for the same item
                // serial, used by the last check.
                var latest = db.a_receiving_serial.Where(s => s.ItemSerialId == serial.ItemSerialId).OrderByDescending(s => s.CreatedDate).FirstOrDefault();

                // The quantity received on this record must still equal the serial's current
                // quantity; a serial received as 10 and now 7 cannot be cancelled.
                if (serial.Qty != serial.a_item_serial.Qty)
                {
                    result = false;
                }
                else if (!serial.a_item_serial.IsActive ||
                    serial.a_item_serial.IsDisposalTransit ||
                    serial.a_item_serial.IsDisposed ||
                    serial.a_item_serial.IsIssued ||
                    serial.a_item_serial.IsLoanTransit ||
                    serial.a_item_serial.IsMissing ||
                    serial.a_item_serial.IsPicked ||
                    serial.a_item_serial.IsReserved ||
                    serial.a_item_serial.IsWriteOff ||
                    serial.a_item_serial.IsWriteOffTransit)
                {
                    result = false;
                }
                else if (db.a_item_serial.Any(s => s.OriginSerialId == serial.ItemSerialId && s.IsActive))
                {
                    result = false;
                }
                else if (serial.a_item_serial.ParentSerialId.HasValue)
                {
                    result = false;
                }
                else if (serial.ReceivingSerialId != latest.ReceivingSerialId)
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Maps the order's flags to a label, testing branches in order. Generated but not
        /// received, cancelled or closed gives "Completed Generate"; generated and received gives
        /// "Completed Receiving"; cancelled but open gives "Cancelled"; any closed order gives
        /// "Closed"; active with no flags gives "Active". Other combinations, such as received but
        /// not generated, or an unknown id, stay "N/A".
        /// </summary>
        public static string GetReceivingOrderStatus(long ReceivingId)
        {
            var db = new CyrivelDataEntities();
            string status = "N/A";
            var head = db.a_receiving.FirstOrDefault(s => s.ReceivingId == ReceivingId);
            if (head != null)
            {
                if (head.IsGenerated && !head.IsReceived && !head.IsCancelled && !head.IsClosed)
                {
                    status = "Completed Generate";
                }
                else if (head.IsGenerated && head.IsReceived && !head.IsCancelled && !head.IsClosed)
                {
                    status = "Completed Receiving";
                }
                else if (head.IsCancelled && !head.IsClosed)
                {
                    status = "Cancelled";
                }
                else if ((!head.IsCancelled && head.IsClosed) ||
                    (head.IsCancelled && head.IsClosed))
                {
                    status = "Closed";
                }
                else if (head.IsActive && !head.IsGenerated && !head.IsReceived && !head.IsCancelled && !head.IsClosed)
                {
                    status = "Active";
                }
            }

            return status;
        }

        /// <summary>
        /// The sum runs in memory over the order's loaded detail collection, where an empty set
        /// sums to 0, so no Any guard is needed here.
        /// </summary>
        public static decimal GetReceivingOrderQty(long ReceivingId)
        {
            var db = new CyrivelDataEntities();
            decimal total = 0;

            var order = db.a_receiving.FirstOrDefault(s => s.ReceivingId == ReceivingId);
            if (order != null)
            {
                total = order.a_receiving_detail.Where(s => s.IsActive).Sum(s => s.Qty);
            }
            return total;
        }

        /// <summary>
        /// Same in-memory sum as GetReceivingOrderQty, over ReceivedQty.
        /// </summary>
        public static decimal GetReceivingOrderReceivedQty(long ReceivingId)
        {
            var db = new CyrivelDataEntities();
            decimal total = 0;

            var order = db.a_receiving.FirstOrDefault(s => s.ReceivingId == ReceivingId);
            if (order != null)
            {
                total = order.a_receiving_detail.Where(s => s.IsActive).Sum(s => s.ReceivedQty);
            }
            return total;
        }

        /// <summary>
        /// This and the company flag readers that follow each return one column of a_company, and
        /// false when compid matches no company.
        /// </summary>
        public static bool GetEnableUnitCost(int compid)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var com = db.a_company.Find(compid);
            if (com != null)
            {
                result = com.EnableUnitCost;
            }

            return result;
        }

        public static bool GetEnableUnitPrice(int compid)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var com = db.a_company.Find(compid);
            if (com != null)
            {
                result = com.EnableUnitPrice;
            }

            return result;
        }

        public static bool GetEnableUnitCostEdit(int compid)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var com = db.a_company.Find(compid);
            if (com != null)
            {
                result = com.EnableUnitCostEdit;
            }

            return result;
        }

        /// <summary>
        /// Returns the company's EnableUnitPriceEdit flag, false for an unknown company.
        /// </summary>
        public static bool GetEnableUnitPriceEidt(int compid)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var com = db.a_company.Find(compid);
            if (com != null)
            {
                result = com.EnableUnitPriceEdit;
            }

            return result;
        }

        /// <summary>
        /// This and GetAllowUnitPriceView return a per-user permission column, and false for an
        /// unknown user.
        /// </summary>
        public static bool GetAllowUnitCostView(int userId)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var user = db.a_user.Find(userId);
            if (user != null)
            {
                result = user.AllowUnitCostView;
            }

            return result;
        }

        public static bool GetAllowUnitPriceView(int userId)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var user = db.a_user.Find(userId);
            if (user != null)
            {
                result = user.AllowUnitPriceView;
            }

            return result;
        }

        public static bool GetEnableCustomerSku(int compid)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var com = db.a_company.Find(compid);
            if (com != null)
            {
                result = com.EnableCustomerSku;
            }

            return result;
        }


        public static bool GetEnableUomConversion(int compid)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var com = db.a_company.Find(compid);
            if (com != null)
            {
                result = com.EnableUOMConversion;
            }

            return result;
        }

        public static bool GetEnableDebugMode(int compid)
        {
            var db = new CyrivelDataEntities();

            bool result = false;
            var com = db.a_company.Find(compid);
            if (com != null)
            {
                result = com.EnableDebugMode;
            }

            return result;
        }

        /// <summary>
        /// The returned value is the UseLocationGroup parameter, read as a bool.
        /// </summary>
        public static bool HideInventoryPalletTab(int compId)
        {
            return StandardHelper.GetSystemParameter<bool>(compId, SystemParameter.UseLocationGroup, null, null, null, false);
        }

        /// <summary>
        /// The returned value is the DisableMultipleUserLogin parameter, read as a bool.
        /// </summary>
        public static bool EnableSameUserLogin(int compId)
        {
            return StandardHelper.GetSystemParameter<bool>(compId, SystemParameter.DisableMultipleUserLogin, null, null, null, true);
        }

        /// <summary>
        /// The returned value is the EnableMaxUserConnection parameter, read as a bool.
        /// </summary>
        public static bool EnableUserConnectionLimit(int compId)
        {
            return StandardHelper.GetSystemParameter<bool>(compId, SystemParameter.EnableMaxUserConnection, null, null, null, false);
        }

        /// <summary>
        /// Reads the IISSessionLimit parameter as a decimal.
        /// </summary>
        public static decimal GetMaxUserConnection(int compId)
        {
            return StandardHelper.GetSystemParameter<decimal>(compId, SystemParameter.IISSessionLimit, null, 9999, null, null);
        }
        #endregion Get Name
        #endregion Get Infomation DB Information
        /// <summary>
        /// Returns the alternative module name for an entity. It needs an active detail row under
        /// the entity whose alt-name header is active, whose module has EnableAltName set, and
        /// whose ModuleId matches; otherwise it returns an empty string.
        /// </summary>
        public static string GetModuleAltName(int moduleId, int entityId)
        {
            var db = new CyrivelDataEntities();
            string result = "";

            var ent = db.a_entity.Find(entityId);
            if (ent != null)
            {
                var alt = ent.a_module_alt_name_detail.FirstOrDefault(s => s.IsActive && s.a_module_alt_name.IsActive && s.a_module_alt_name.a_module.EnableAltName && s.a_module_alt_name.ModuleId == moduleId);
                if (alt != null)
                {
                    result = alt.a_module_alt_name.AltName;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the zone's Code; the zone must exist, since the result of FirstOrDefault is
        /// dereferenced directly.
        /// </summary>
        public static string GetZoneName(int zoneId)
        {
            var db = new CyrivelDataEntities();
            return db.a_zone.FirstOrDefault(e => e.ZoneId == zoneId).Code;
        }

        /// <summary>
        /// Returns the entity Code; a non-positive or unknown id gives an empty string.
        /// </summary>
        public static string GetEntityName(int entityId)
        {
            var db = new CyrivelDataEntities();
            string name = "";
            if (entityId > 0)
            {
                var item = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_entity>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_entity>(db.a_entity, (std => std.EntityId == entityId)));
                if (item != null)
                {
                    name = item.Code;
                }
            }
            return name;
        }

        #region Location Map

        /// <summary>
        /// System admins get all active entities; others get the active entities that own at least
        /// one warehouse mapped to them.
        /// </summary>
        public static List<a_entity> GetUserEntityList(int userId)
        {
            var db = new CyrivelDataEntities();

            List<a_entity> entlist = new List<a_entity>();
            if (db.a_system_admin.Any(s => s.UserId == userId))
            {
                entlist.AddRange(System.Linq.Queryable.Where<a_entity>(db.a_entity, s => s.IsActive));
            }
            else
            {
                // This is an unexecuted query, so it is never null; the check below is always
                // true.
                var user_warehouse_map = System.Linq.Queryable.Where<a_user_warehouse_map>(db.a_user_warehouse_map, s => s.UserId == userId);
                if (user_warehouse_map != null)
                {
                    // The mapping query is composed into the entity query as a subquery, so both
                    // run as one database query.
                    entlist.AddRange(System.Linq.Queryable.Where<a_entity>(db.a_entity, s => s.IsActive && System.Linq.Queryable.Any<a_user_warehouse_map>(user_warehouse_map, x => x.a_warehouse.EntityId == s.EntityId)));
                }
            }

            return entlist;
        }

        /// <summary>
        /// Warehouses of one entity: all active ones for system admins, otherwise active warehouses
        /// mapped to the user; an unknown user gets an empty list.
        /// </summary>
        public static List<a_warehouse> GetEntityWarehouseList(int EntId, int userId)
        {
            var db = new CyrivelDataEntities();

            List<a_warehouse> whlist = new List<a_warehouse>();
            if (db.a_system_admin.Any(s => s.UserId == userId))
            {
                whlist = System.Linq.Queryable.Where<a_warehouse>(db.a_warehouse, x => x.IsActive && x.EntityId == EntId).ToList();
            }
            else
            {
                var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.UserId == userId)));
                if (user != null)
                {
                    var userWhMapList = System.Linq.Queryable.Where<a_user_warehouse_map>(db.a_user_warehouse_map, s => s.UserId == userId && s.a_warehouse.EntityId == EntId && s.a_warehouse.IsActive).ToList();
                    foreach (var loc in userWhMapList)
                    {
                        whlist.Add(loc.a_warehouse);
                    }
                }
            }

            return whlist;
        }
        #endregion Location Map

        #region SKU mapping

        /// <summary>
        /// Item masters a user may see, returned as objects filled only with ItemMasterId, since
        /// each query selects that single column. Admins get all items, or only active ones unless
        /// IncludeInactive is set; other users get their a_user_sku_map rows; an unknown user gets
        /// an empty list.
        /// </summary>
        public static List<a_item_master> GetUserSKUList(int userId, bool IncludeInactive = false)
        {
            var db = new CyrivelDataEntities();

            // The context's connection is disposed when this block ends.
            using (var sqlConnection = db.Database.Connection)
            {
                List<a_item_master> skulist = new List<a_item_master>();
                var user = db.a_user.Find(userId);
                if (user != null)
                {
                    if (db.a_system_admin.Any(s => s.UserId == userId))
                    {
                        skulist = IncludeInactive ? sqlConnection.Query<a_item_master>(@"select ItemMasterId from a_item_master").ToList() : sqlConnection.Query<a_item_master>(@"select ItemMasterId from a_item_master where IsActive").ToList();
                    }
                    else
                    {
                        // The user id is passed as a Dapper parameter taken from the loaded user
                        // row.
                        skulist = sqlConnection.Query<a_item_master>(@"select ItemMasterId from a_user_sku_map where UserId = @UserId", new { UserId = user.UserId }).ToList();
                    }
                }
                return skulist;
            }
        }

        /// <summary>
        /// Item ids mapped to a warehouse through a_sku_warehouse_map, again carrying only
        /// ItemMasterId; an unknown warehouse gives an empty list.
        /// </summary>
        public static List<a_item_master> GetWarehouseSKUList(int WarehouseId)
        {
            var db = new CyrivelDataEntities();

            using (var sqlConnection = db.Database.Connection)
            {
                List<a_item_master> skulist = new List<a_item_master>();
                var warehouse = db.a_warehouse.Find(WarehouseId);
                if (warehouse != null)
                {
                    skulist = sqlConnection.Query<a_item_master>(@"select ItemMasterId from a_sku_warehouse_map where WarehouseId = @WarehouseId", new { WarehouseId = warehouse.WarehouseId }).ToList();
                }
                return skulist;
            }
        }

        #endregion SKU mapping

        /// <summary>
        /// Get-or-create reader for a boolean system parameter named after the enum value. If the
        /// company has no row, it stores one with Type 4 and BitValue set to initialValue, and
        /// returns initialValue; afterwards the stored bit is returned.
        /// </summary>
        public static bool GetViewEnableFlag(int compId, SystemParameter name, bool initialValue = true)
        {
            using (var db = new CyrivelDataEntities())
            {
                try
                {
                    var enable = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_system_parameter>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_system_parameter>(db.a_system_parameter, (std => std.CompanyId == compId && std.Name == name.ToString())));
                    if (enable == null)
                    {
                        var obj = new a_system_parameter()
                        {
                            CompanyId = compId,
                            Type = 4,
                            Name = name.ToString(),
                            BitValue = initialValue
                        };
                        db.a_system_parameter.Add(obj);
                        db.SaveChanges();
                        return initialValue;
                    }
                    // A row whose BitValue is null falls back to initialValue without being
                    // updated.
                    return enable.BitValue.HasValue ? enable.BitValue.Value : initialValue;
                }
                catch (Exception ex)
                {
                    // Any exception, including a failed save, returns initialValue instead of
                    // throwing.
                    return initialValue;
                }
            }
        }

        /// <summary>
        /// Returns true when a button should be hidden: the action is not registered for the
        /// company under that module name, the user's group holds no active grant on it, or any
        /// lookup fails. Note the module is matched by its Name, not its Controller.
        /// </summary>
        public static bool HideButton(int compId, int userId, string module, string actionName)
        {
            using (var db = new CyrivelDataEntities())
            {
                try
                {
                    var action = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_action>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_action>(db.a_action, (std => std.CompanyId == compId && std.a_module.Name == module && std.Name == actionName)));
                    // A user that is missing or inactive makes this lookup null, and reading
                    // UserGroupId then throws; the catch below turns that into true.
                    var UserGroupId = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.UserId == userId && std.IsActive == true))).UserGroupId;
                    if (action == null) { return true; }

                    // The grant is matched by ActionId, so an action with the same name in another
                    // module does not count.
                    if (System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user_action>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user_action>(db.a_user_action, (std => std.UserGroupId == UserGroupId && std.ActionId == action.ActionId && std.IsActive == true))) == null)
                    {
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns the Multiplier of an active UOM belonging to the item, or 0 when the pair does
        /// not match.
        /// </summary>
        public static decimal GetUomMultiplier(int itemmasterid, int itemuomid)
        {
            var db = new CyrivelDataEntities();

            decimal result = 0;
            var itemuom = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_item_uom>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_item_uom>(db.a_item_uom, (std => std.ItemMasterId == itemmasterid && std.ItemUomId == itemuomid && std.IsActive == true)));
            if (itemuom != null)
            {
                result = itemuom.Multiplier;
            }

            return result;
        }

        /// <summary>
        /// Converts a quantity with the item UOM's multiplier: "multiply" in any case multiplies,
        /// and any other operator text divides. For quantity 24 and multiplier 12, "Multiply" gives
        /// 288 and "divide" gives 2.
        /// </summary>
        public static decimal GetQuantity(string operators, decimal quantity, int itemmasterid, int itemuomid)
        {
            var db = new CyrivelDataEntities();

            decimal result = 0;
            var itemuom = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_item_uom>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_item_uom>(db.a_item_uom, (std => std.ItemMasterId == itemmasterid && std.ItemUomId == itemuomid && std.IsActive == true)));

            if (operators.ToLower() == "multiply")
            {
                if (itemuom != null)
                {
                    // A zero multiplier, or a missing UOM, yields 0 rather than a product.
                    result = itemuom.Multiplier == 0 ? 0 : quantity * itemuom.Multiplier;
                }
            }
            else
            {
                if (itemuom != null)
                {
                    // The zero test here prevents a division by zero, which would throw for
                    // decimal.
                    result = itemuom.Multiplier == 0 ? 0 : quantity / itemuom.Multiplier;
                }
            }

            return result;
        }


        /// <summary>
        /// Get-or-create for a string parameter, then returns its StringValue. The existence check
        /// and the final read match the name only, across all companies, while a new row is stored
        /// under compId.
        /// </summary>
        public static string GetPelvilixReceivingSysParameter(string systemparametername, int compId)
        {
            var db = new CyrivelDataEntities();
            if (System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_system_parameter>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_system_parameter>(db.a_system_parameter, (std => std.Name == systemparametername))) == null)
            {
                var obj = new a_system_parameter();
                obj.CompanyId = compId;
                obj.Name = systemparametername;
                obj.Type = (int)SystemParameterType.StringType;
                // Names containing "PelvilixTransferReceivingDocType" default to "dodn", names
                // containing "PelvilixPickPackDocType" default to "pp", and everything else
                // defaults to "po".
                if (systemparametername.Contains("PelvilixTransferReceivingDocType"))
                {
                    obj.StringValue = "dodn";
                }
                else if (systemparametername.Contains("PelvilixPickPackDocType"))
                {
                    obj.StringValue = "pp";
                }
                else
                {
                    obj.StringValue = "po";
                }
                db.a_system_parameter.Add(obj);
                db.SaveChanges();
            }

            // Read again after the possible insert, so the value just created is returned on the
            // first call.
            return System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_system_parameter>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_system_parameter>(db.a_system_parameter, (std => std.Name == systemparametername))).StringValue;

        }

        /// <summary>
        /// compId defaults to 1; passing null explicitly makes .Value throw
        /// InvalidOperationException.
        /// </summary>
        public static bool GetShowSearch(int? compId = 1)
        {
            return StandardHelper.GetSystemParameter<bool>(compId.Value, SystemParameter.ShowSearchField, null, null, null, true);
        }

        /// <summary>
        /// Warehouses of an entity that track inventory: active ones for system admins, mapped ones
        /// for other users, and an empty list for an unknown user.
        /// </summary>
        public static List<a_warehouse> PelvilixGetEntityWarehouseList(int EntId, int userId)
        {
            var db = new CyrivelDataEntities();

            List<a_warehouse> whlist = new List<a_warehouse>();
            if (db.a_system_admin.Any(s => s.UserId == userId))
            {
                whlist = System.Linq.Queryable.Where<a_warehouse>(db.a_warehouse, x => x.IsActive && x.EntityId == EntId && x.IsTrackInventory).ToList();
            }
            else
            {
                var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.UserId == userId)));
                if (user != null)
                {
                    var userWhMapList = System.Linq.Queryable.Where<a_user_warehouse_map>(db.a_user_warehouse_map, s => s.UserId == userId && s.a_warehouse.EntityId == EntId && s.a_warehouse.IsTrackInventory).ToList();
                    foreach (var loc in userWhMapList)
                    {
                        whlist.Add(loc.a_warehouse);
                    }
                }
            }

            return whlist;
        }

        /// <summary>
        /// Reads the EnableReprintCompleted parameter for the company, 1 by default; an explicit
        /// null throws at .Value.
        /// </summary>
        public static bool GetEnableReprintCompleted(int? compId = 1)
        {
            return StandardHelper.GetSystemParameter<bool>(compId.Value, SystemParameter.EnableReprintCompleted, null, null, null, false);
        }

        /// <summary>
        /// There is no default here, so compId must not be null or .Value throws.
        /// </summary>
        public static bool GetEnableCreateNewUserButton(int? compId)
        {
            return StandardHelper.GetSystemParameter<bool>(compId.Value, SystemParameter.EnableCreateNewUserButton, null, null, null, false);
        }

        /// <summary>
        /// Same as GetEnableCreateNewUserButton, for the EnableUploadNewUserTab parameter.
        /// </summary>
        public static bool GetEnableUploadNewUserTab(int? compId)
        {
            return StandardHelper.GetSystemParameter<bool>(compId.Value, SystemParameter.EnableUploadNewUserTab, null, null, null, false);
        }

        /// <summary>
        /// Returns the RFID station's Name, or an empty string when stationId is unknown.
        /// </summary>
        public static string PelriniaGetStationName(int stationId)
        {
            var db = new CyrivelDataEntities();
            string name = "";
            var item = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_rfid_station>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_rfid_station>(db.a_rfid_station, (std => std.RfidStationId == stationId)));
            if (item != null)
            {
                name = item.Name;
            }
            return name;
        }

        /// <summary>
        /// Reads the IsPelvilix parameter for the company, 1 by default.
        /// </summary>
        public static bool GetIsPelvilix(int? compId = 1)
        {
            return StandardHelper.GetSystemParameter<bool>(compId.Value, SystemParameter.IsPelvilix, null, null, null, false);
        }

        /// <summary>
        /// Same queries as PelvilixGetEntityWarehouseList: inventory-tracking warehouses of the
        /// entity, filtered by active state for admins and by the user's map for others.
        /// </summary>
        public static List<a_warehouse> GetPelvilixEntityWarehouseList(int EntId, int userId)
        {
            var db = new CyrivelDataEntities();

            List<a_warehouse> whlist = new List<a_warehouse>();
            if (db.a_system_admin.Any(s => s.UserId == userId))
            {
                whlist = System.Linq.Queryable.Where<a_warehouse>(db.a_warehouse, x => x.IsActive && x.EntityId == EntId && x.IsTrackInventory).ToList();
            }
            else
            {
                var user = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_user>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_user>(db.a_user, (std => std.UserId == userId)));
                if (user != null)
                {
                    var userWhMapList = System.Linq.Queryable.Where<a_user_warehouse_map>(db.a_user_warehouse_map, s => s.UserId == userId && s.a_warehouse.EntityId == EntId && s.a_warehouse.IsTrackInventory).ToList();
                    foreach (var loc in userWhMapList)
                    {
                        whlist.Add(loc.a_warehouse);
                    }
                }
            }

            return whlist;
        }

        /// <summary>
        /// Boolean get-or-create reader like GetViewEnableFlag, but for a parameter named by a
        /// string, and the row it creates sets only company, name and bit value. Exceptions return
        /// initialValue.
        /// </summary>
        public static bool EnableEditRepostQtyFlag(int compId, string name, bool initialValue = true)
        {
            using (var db = new CyrivelDataEntities())
            {
                try
                {
                    var enable = System.Linq.Queryable.FirstOrDefault<Cyrivel.Data.Model.a_system_parameter>(System.Linq.Queryable.Where<Cyrivel.Data.Model.a_system_parameter>(db.a_system_parameter, (std => std.CompanyId == compId && std.Name == name.ToString())));
                    if (enable == null)
                    {
                        var obj = new a_system_parameter()
                        {
                            CompanyId = compId,
                            Name = name.ToString(),
                            BitValue = true
                        };
                        db.a_system_parameter.Add(obj);
                        db.SaveChanges();
                        return initialValue;
                    }
                    return enable.BitValue.HasValue ? enable.BitValue.Value : initialValue;
                }
                catch (Exception ex)
                {
                    return initialValue;
                }
            }
        }

        #region Retail Dashboard

        /// <summary>
        /// Reads the RetailShowUserGuide parameter for the company, 1 by default.
        /// </summary>
        public static bool GetShowUserGuide(int? compId = 1)
        {
            return StandardHelper.GetSystemParameter<bool>(compId.Value, SystemParameter.RetailShowUserGuide, null, null, null, false);
        }
        /// <summary>
        /// Reads the RetailGlobalSearchSelectList parameter for the company, 1 by default.
        /// </summary>
        public static bool GetGlobalSearchSelectList(int? compId = 1)
        {
            return StandardHelper.GetSystemParameter<bool>(compId.Value, SystemParameter.RetailGlobalSearchSelectList, null, null, null, false);
        }

        #endregion Retail Dashboard

        #region Dorvanix 

        /// <summary>
        /// Returns false when no company matches compId.
        /// </summary>
        public static bool GetIsDorvanix(int? compId = 1)
        {
            var db = new CyrivelDataEntities();
            bool IsDorvanix = false;
            var comp = System.Linq.Queryable.FirstOrDefault<a_company>(System.Linq.Queryable.Where<a_company>(db.a_company, (std => std.CompanyId == compId)));
            // The company name must equal "DORVANIX" exactly, case included.
            if (comp != null && comp.Name == "DORVANIX")
            {
                IsDorvanix = true;
            }
            return IsDorvanix;
        }

        #endregion Dorvanix 
    }
}
