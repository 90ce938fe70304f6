/*
 * Static helpers for access control, company setup and record lookups, built on the
 * CyrivelDataEntities Entity Framework model, with Dapper used for the system-parameter queries.
 * Permission checks resolve a user to a company and user group, then look for an active
 * a_user_action row that links the group to an action and the action's module controller. Super
 * admins skip that check and instead register any action they reach, so a_module and a_action fill
 * up as they use the system, and InsertAllControllerActions can register every controller action
 * at once. Most methods create their own context per call, so no tracked entity is shared between
 * calls. Lookups return 0, "" or " " when a row is missing, so callers must treat those values as
 * "not found".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using System.Web.Security;
using Controller = Microsoft.AspNetCore.Mvc.ControllerBase;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Every member is static, so callers use the class without creating an instance.
    /// </summary>
    public class AclHelper
    {
        /// <summary>
        /// These three are static, so each holds a single value per application domain, shared by
        /// every request that reads or sets it.
        /// </summary>
        public static bool UpdateApkOnline { get; set; }
        public static string UpdateApkUrl { get; set; }
        public static string UpdateApkUrl2 { get; set; }

        /// <summary>
        /// Works only for super admins, and does nothing for anyone else. Reflection collects the
        /// public instance methods declared directly on each ControllerBase subclass in the
        /// executing assembly, skipping compiler-generated ones. The list is ordered by controller
        /// name and then action name. Each method becomes a module plus an action, so
        /// OrderController.Create registers module "Order" with action "Create". Overloads share a
        /// name, and InsertAction's duplicate check keeps only one row for them.
        /// </summary>
        public static void InsertAllControllerActions(IPrincipal user, int compId)
        {
            if (IsSuperAdmin(user.Identity.Name))
            {
                foreach (var method in (from type in Assembly.GetExecutingAssembly().GetTypes()
                                        where typeof(Controller).IsAssignableFrom(type)
                                        from method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)
                                        where !method.GetCustomAttributes(typeof(CompilerGeneratedAttribute), true).Any()
                                        select new
                                        {
                                            // Controller comes from the declaring type. Attributes
                                            // joins the method's attribute type names with
                                            // "Attribute" removed, so an [HttpGet] method gives
                                            // "HttpGet".
                                            Controller = method.DeclaringType.Name,
                                            Action = method.Name,
                                            ReturnType = method.ReturnType.Name,
                                            Attributes = string.Join(",", method.GetCustomAttributes().Select(a => a.GetType().Name.Replace("Attribute", "")))
                                        }).OrderBy(x => x.Controller).ThenBy(x => x.Action).ToList())
                {
                    // Replace removes every "Controller" in the name, not only the suffix.
                    // GetUserId runs a query on each loop pass, and it returns 0 for an unknown
                    // name, which then becomes CreatedBy.
                    var module_id = AclHelper.InsertModule(compId, method.Controller.Replace("Controller", ""), AclHelper.GetUserId(user.Identity.Name));
                    // module_id is the id found or created just above, so the action is always
                    // attached to its own controller's module.
                    AclHelper.InsertAction(compId, module_id, method.Action, AclHelper.GetUserId(user.Identity.Name));
                }
            }
        }

        /// <summary>
        /// Find-or-create keyed on company and controller text. A new module gets the controller
        /// text as its name, display order 0, no parent and no icon, and starts active. An existing
        /// module is returned unchanged, even if it is inactive.
        /// </summary>
        public static int InsertModule(int compId, string controller, int userId)
        {
            var db = new CyrivelDataEntities();
            var moduleId = 0;
            // Controller must match exactly here. Callers pass the name with "Controller" already
            // stripped.
            var module = db.a_module.Where(x => x.CompanyId == compId && x.Controller == controller).FirstOrDefault();
            if (module == null)
            {
                module = new a_module()
                {
                    CompanyId = compId,
                    Name = controller,
                    Controller = controller,
                    DisplayOrder = 0,
                    ParentModuleId = null,
                    IconCSS = null,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };
                db.a_module.Add(module);
                // The module is saved straight away so that the database assigns its key before
                // ModuleId is read.
                db.SaveChanges();
                moduleId = module.ModuleId;
            }
            else
            {
                moduleId = module.ModuleId;
            }
            return moduleId;
        }

        /// <summary>
        /// Adds an action under a module unless one with the same name already exists for that
        /// module and company. A new action is created public and active. It grants nobody access
        /// until a_user_action links it to a group.
        /// </summary>
        public static void InsertAction(int compId, int moduleId, string actionName, int userId)
        {
            var db = new CyrivelDataEntities();
            // Both sides are lowercased, so "index" and "Index" count as the same action and no
            // second row is added.
            if (!db.a_action.Any(m => m.ModuleId == moduleId && m.Name.ToLower() == actionName.ToLower() && m.CompanyId == compId))
            {
                var action = new a_action()
                {
                    CompanyId = compId,
                    ModuleId = moduleId,
                    Name = actionName,
                    IsPublic = true,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };
                db.a_action.Add(action);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Makes sure each listed table has one a_custom_field row for the company, so the call can
        /// be repeated safely. Rows that already exist are left alone, so changing a description or
        /// flag in the table below does not update stored rows.
        /// </summary>
        public static void ReconcileCustomField(int compId)
        {
            var db = new CyrivelDataEntities();
            // Each row holds the table name stored in Database, the display description, and a
            // "Yes" flag for EnableCustomField.
            string[,] customField = {
                { "a_bin", "Bin", "Yes" },
                { "a_company", "Company", "Yes" },
                { "a_customer", "Customer", "Yes" },
                { "a_dispose_reason", "Disposal Reason", "Yes" },
                { "a_entity", "Entity", "Yes" },
                { "a_entity_group", "Entity Group", "Yes" },
                { "a_item_brand", "Item Brand", "Yes" },
                { "a_item_group", "Item Group", "Yes" },
                { "a_item_master", "Item Master", "Yes" },
                { "a_region", "Region", "Yes" },
                { "a_user", "User", "Yes" },
                { "a_vehicle", "Vehicle", "Yes" },
                { "a_vendor", "Vendor", "Yes" },
                { "a_warehouse", "Warehouse", "Yes" },
                { "a_zone", "Zone", "Yes" },
            };

            for (var i = 0; i < customField.GetLength(0); i++)
            {
                // Only the table name and the company are used as the key, so at most one row per
                // table per company is added.
                var database_name = customField[i, 0];
                if (!db.a_custom_field.Any(m => m.Database == database_name && m.CompanyId == compId))
                {
                    var custom_field = new a_custom_field
                    {
                        CompanyId = compId,
                        Database = customField[i, 0],
                        Description = customField[i, 1],
                        EnableCustomField = customField[i, 2].ToLower() == "yes" ? true : false
                    };
                    db.a_custom_field.Add(custom_field);
                    // Each row is saved on its own. If a later row fails, the rows added before it
                    // stay in the database.
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Seeds default system parameters for a company, adding only names that are missing.
        /// Column 1 is a type code that is compared with SystemParameterType, and column 2 is the
        /// default value as text. "ReplenishmentRed" appears twice. The second pass finds the row
        /// the first one just saved, so only one row is stored.
        /// </summary>
        public static void ReconcileSystemParameter(int compId)
        {
            var db = new CyrivelDataEntities();
            string[,] systemParameter = {
                { "DeliveryOrderFormat", "2", "yyyyMMcccc" },
                { "DeliveryOrderPrefix", "2", "DO" },
                { "DiscrepancyPrefix", "2", "DCP" },
                { "DisposalCancelThreshold", "1", "3" },
                { "DisposalPrefix", "2", "DP" },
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
                { "PickingPrefix", "2", "PCK" },
                { "PutawayKPI", "1", "1" },
                { "QualityControlOrderPrefix", "2", "QCO" },
                { "ReceivingCancelThreshold", "1", "-1" },
                { "ReceivingFormat", "2", "yyyyMMcccc" },
                { "ReceivingKPI", "1", "2" },
                { "ReceivingPrefix", "2", "RCV" },
                { "ReplenishmentAlert", "1", "60" },
                { "ReplenishmentGreen", "1", "10" },
                { "ReplenishmentRed", "1", "10" },
                { "ReplenishmentRed", "1", "10" },
                { "StockCountPrefix", "2", "STK" },
                { "SystemLanguage", "2", "en-GB" },
                { "WarehouseDeliveryOrderPrefix", "2", "DO" },
                { "WarehouseOrderFormat", "2", "yyyyMMcccc" },
                { "WarehouseOrderPrefix", "2", "WORD" },
                { "WarehousePickingFormat", "2", "yyyyMMcccc" },
                { "WarehousePickingPrefix", "2", "WPCK" },
                { "WriteOffCancelThreshold", "1", "3" },
                { "WriteOffPrefix", "2", "WRO" },
            };

            for (var i = 0; i < systemParameter.GetLength(0); i++)
            {
                var parameter_name = systemParameter[i, 0];
                // Existing rows are never overwritten, so defaults changed here only reach
                // companies that do not yet have that parameter name.
                if (!db.a_system_parameter.Any(m => m.Name == parameter_name && m.CompanyId == compId))
                {
                    var parameter = new a_system_parameter();
                    parameter.CompanyId = compId;
                    parameter.Name = parameter_name;
                    // The type code must be a number that fits in a short, or short.Parse throws.
                    // Rows saved earlier in the loop are kept.
                    parameter.Type = short.Parse(systemParameter[i, 1]);
                    // The type decides which value column is filled. The other value columns stay
                    // at their defaults.
                    if (parameter.Type == (int)Cyrivel.Data.Model.SystemParameterType.DateTimeType)
                    {
                        // DateTime.Parse follows the current thread culture, so a date default
                        // must be written in a format that culture accepts.
                        var d = DateTime.Parse(systemParameter[i, 2]);
                        parameter.DateTimeValue = d;
                    }
                    else if (parameter.Type == (int)Cyrivel.Data.Model.SystemParameterType.BooleanType)
                    {
                        // Only the exact text "1" gives true.
                        parameter.BitValue = systemParameter[i, 2] == "1" ? true : false;
                    }
                    else if (parameter.Type == (int)Cyrivel.Data.Model.SystemParameterType.StringType)
                    {
                        parameter.StringValue = systemParameter[i, 2];
                    }
                    else
                    {
                        // Every type that is not a date, boolean or string falls through to
                        // IntValue. Its text must parse as a short, so "-1" and "60" work but a
                        // value above 32767 throws.
                        parameter.IntValue = short.Parse(systemParameter[i, 2]);
                    }
                    db.a_system_parameter.Add(parameter);
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Builds a breadcrumb of module names, starting from the module and walking up through its
        /// parents. If "Receiving" has parent 5 named "Inbound", and that module has no parent, the
        /// result is ["Receiving", "Inbound"]. An unknown controller gives an empty list.
        /// </summary>
        public static List<String> GetModuleParent(String activeLink)
        {
            var db = new CyrivelDataEntities();
            var result = new List<String>();
            // Matches on controller text alone with no company filter, so when several companies
            // have the module, whichever row the database returns first is used.
            var model_module = db.a_module.Where(x => x.Controller == activeLink).FirstOrDefault();

            if (model_module != null)
            {
                result.Add(model_module.Name);

                // The walk stops when the parent id is null or not positive, so 0 also counts as
                // "no parent".
                if ((model_module.ParentModuleId != null))
                {
                    if (model_module.ParentModuleId > 0)
                    {
                        result.AddRange(GetModuleParent((int)model_module.ParentModuleId));
                    }
                }

            }
            return result;
        }

        //Getting the List of Parent Module List
        public static List<String> GetModuleParent(int parentId)
        {
            // Find looks up the primary key. Each level of the recursion opens a new context.
            var db = new CyrivelDataEntities();
            var result = new List<String>();
            var model_module = db.a_module.Find(parentId);

            if (model_module != null)
            {

                result.Add(model_module.Name);

                if ((model_module.ParentModuleId != null))
                {
                    if (model_module.ParentModuleId > 0)
                    {
                        result.AddRange(GetModuleParent(model_module.ParentModuleId.Value));
                    }
                }

            }
            return result;

        }

        /// <summary>
        /// Returns true when the company holds a usable license. The stored key is decrypted and
        /// split on ';' into expiry date, multi-login flag, MAC address and company name. All three
        /// checks below must pass.
        /// </summary>
        public static bool IsPaidCompany(int companyID)
        {
            var db = new CyrivelDataEntities();
            bool result = false;
            #region Developer
            // When a debugger is attached, the method returns true before any database lookup.
            if (Debugger.IsAttached)
            {
                return true;
            }
            #endregion

            #region Checking
            // A company id of 0 skips the lookup and returns false.
            if (companyID != 0)
            {
                var model_company = db.a_company.Find(companyID);

                if (model_company != null)
                {
                    var license_key = LicenseManager.HelperLicensing.Decrypt(model_company.LicenseKey);
                    try
                    {
                        string[] element = license_key.Split(';');
                        // The date is read with the en-MY culture, so its day and month order
                        // follows that culture rather than the server's.
                        var expiry_date = DateTime.Parse(element[0], new CultureInfo("en-MY"));
                        var allow_multilogin = element[1];
                        var mac_address = element[2];
                        var company_name = element[3];
                        // DateTime.Today is midnight, so a date-only expiry still passes on the
                        // expiry day itself. The MAC check is a substring test against the
                        // machine's address text. The company name must match exactly.
                        if (DateTime.Today <= expiry_date && LicenseManager.HelperLicensing.GetMacAddress().Contains(mac_address) && model_company.Name == company_name)
                        {
                            result = true;
                        }
                    }
                    catch { }
                }
            }
            #endregion
            return result;
        }

        /// <summary>
        /// The result depends only on whether the company row exists, so an unknown company id
        /// gives false.
        /// </summary>
        public static bool FeatureEnabled(int compId, string controllerName)
        {
            var db = new CyrivelDataEntities();
            bool result = false;
            var model_company = db.a_company.Find(compId);
            if (model_company != null)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Same rule as FeatureEnabled: true exactly when the company row exists.
        /// </summary>
        public static bool ApiFeatureEnabled(int compId, string controllerName)
        {
            bool result = false;
            var db = new CyrivelDataEntities();
            var model_company = db.a_company.Find(compId);

            if (model_company != null)
            {
                result = true;
            }

            return result;

        }

        /// <summary>
        /// Every call is logged first, whatever the outcome. A super admin then registers the
        /// requested action under this company's module for the controller, if that module exists,
        /// and gets FeatureEnabled's answer. Other users need an active grant for their group that
        /// matches both the action name and the module's controller.
        /// </summary>
        public static bool hasAccess(IPrincipal user, string action, string controller)
        {
            var db = new CyrivelDataEntities();
            var compId = GetCompanyId(user.Identity.Name);
            Cyrivel.Core.Helpers.LogHelper logHelper = new Cyrivel.Core.Helpers.LogHelper();
            logHelper.Username = user.Identity.Name;
            logHelper.Action = action;
            logHelper.Controller = controller;
            // Reads HttpContext.Current, so this method needs an active System.Web request.
            logHelper.ClientIP = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
            logHelper.Log(compId, "WebAccess", "Access [User: " + logHelper.Username + "; Controller: " + controller + "; Action: " + action + "]", null);
            if (IsSuperAdmin(user.Identity.Name))
            {
                var model_module = db.a_module.Where(x => x.Controller == controller && x.CompanyId == compId).FirstOrDefault();
                if (model_module != null)
                {
                    InsertAction(compId, model_module.ModuleId, action, GetUserId(user.Identity.Name));
                }
                return FeatureEnabled(compId, controller);
            }

            // The group id comes from the forms ticket's UserData, which must hold an integer, or
            // int.Parse throws. An identity that is not a forms identity uses group 0.
            var groupId = user.Identity is FormsIdentity ? int.Parse(((FormsIdentity)user.Identity).Ticket.UserData) : 0;
            // Only the first matching grant is needed. Its existence is the answer, and its fields
            // are not read.
            var userAction = db.a_user_action.FirstOrDefault(
                e => e.UserGroupId == groupId
                     && e.a_action.Name == action
                     && e.IsActive == true
                     && e.a_action.a_module.Controller == controller);

            if (userAction == null)
            {
                return false;
            }
            return FeatureEnabled(compId, controller);
        }

        /// <summary>
        /// The API version of hasAccess. The caller supplies the username and company, and there is
        /// no super-admin bypass. The action is registered for every caller whenever an active
        /// module exists for the controller. Access is granted only when the user's group holds an
        /// active grant for that action and controller.
        /// </summary>
        public static bool hasApiAccess(string username, int compId, string action, string controller, string ipAddress)
        {
            using (var db = new CyrivelDataEntities())
            {
                var model_module = db.a_module.Where(x => x.Controller == controller && x.CompanyId == compId && x.IsActive == true).FirstOrDefault();
                if (model_module != null)
                {
                    InsertAction(compId, model_module.ModuleId, action, GetUserId(username));
                }
                var action_name = "";
                action_name = action.ToString();

                // An unknown username gives group 0, so only grants made to group 0 can match.
                var groupId = GetUserGroupId(username);
                var userAction = db.a_user_action.FirstOrDefault(
                e => e.UserGroupId == groupId
                     && e.a_action.Name == action_name
                     && e.IsActive == true
                     && e.a_action.a_module.Controller == controller
                     );

                if (userAction == null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Decides whether a module shows for the user. A super admin always gets true. Before
        /// that, the first active module in the company whose controller contains "Home" gets an
        /// "Index" action if it has none, so the home page always has an action to grant.
        /// </summary>
        public static bool hasPermission(IPrincipal user, a_module module)
        {
            var db = new CyrivelDataEntities();
            var compId = GetCompanyId(user.Identity.Name);
            if (IsSuperAdmin(user.Identity.Name))
            {
                var home_module = db.a_module.FirstOrDefault(s => s.CompanyId == compId && s.Controller.Contains("Home") && s.IsActive == true);
                if (home_module != null)
                {
                    // Any action already on the home module, whatever its name, stops "Index" from
                    // being added.
                    var actionExist = db.a_action.Any(s => s.ModuleId == home_module.ModuleId);
                    if (!actionExist)
                    {
                        var action = new a_action()
                        {
                            CompanyId = compId,
                            ModuleId = home_module.ModuleId,
                            Name = "Index",
                            IsPublic = true,
                            IsActive = true,
                            CreatedBy = GetUserId(user.Identity.Name),
                            CreatedDate = DateTime.Now
                        };
                        db.a_action.Add(action);
                        db.SaveChanges();
                    }
                }
                return true;
            }

            var groupId = user.Identity is FormsIdentity ? int.Parse(((FormsIdentity)user.Identity).Ticket.UserData) : 0;
            // A module with controller "Header" is a menu group. It shows when the group holds an
            // active grant on any action of a module whose parent is this module. If header 5
            // "Inbound" has child "Receiving" and the group holds "Receiving/Index", the header
            // shows.
            if (module.Controller == "Header")
            {
                if (db.a_user_action.Any(
                e => e.UserGroupId == groupId
                     && e.IsActive == true
                     && e.a_action.a_module.ParentModuleId == module.ModuleId
                    ))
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
                // For an ordinary module, any active grant on any action of a module with the same
                // controller is enough.
                var userAction = db.a_user_action.FirstOrDefault(
                    e => e.UserGroupId == groupId
                         && e.IsActive == true
                         && e.a_action.a_module.Controller == module.Controller
                        );

                if (userAction == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Chooses the controller a user lands on after login. The result is "Home" when the user
        /// is unknown or the group holds a Home grant. Otherwise the top-level, active, non-HHT
        /// modules are walked in display order, and the first one where the group holds a grant on
        /// the module itself or on a direct child decides the result. If no module qualifies,
        /// "Home" is returned.
        /// </summary>
        public static string LandingPage(int userId)
        {
            var db = new CyrivelDataEntities();
            var result = "Home";
            var user = db.a_user.Find(userId);

            if (user != null)
            {
                var isHome = db.a_user_action.Any(s => s.UserGroupId == user.UserGroupId && s.IsActive == true && s.a_action.a_module.Controller == "Home");

                if (!isHome)
                {
                    //get the first module
                    var moduleList = db.a_module.Where(s => s.IsActive == true && s.IsHHT == false && s.ParentModuleId == null).OrderBy(s => s.DisplayOrder).ToList();
                    foreach (var mod in moduleList)
                    {
                        // Among several grants under one module, FirstOrDefault has no ordering,
                        // so which child controller is returned is not fixed.
                        var action = db.a_user_action.FirstOrDefault(s => s.UserGroupId == user.UserGroupId && s.IsActive == true && (s.a_action.a_module.ParentModuleId == mod.ModuleId || s.a_action.ModuleId == mod.ModuleId));
                        if (action != null)
                        {
                            // The controller of the granted action's module is returned, which is
                            // the child's controller when the grant is on a child. Top-level
                            // "Inbound" with granted child "Receiving" returns "Receiving".
                            result = action.a_action.a_module.Controller;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The literal username "rootadmin" counts as a super admin without any database lookup.
        /// Any other user must have an a_system_admin row. An unknown username gives false.
        /// </summary>
        public static bool IsSuperAdmin(string username)
        {
            var db = new CyrivelDataEntities();
            bool result = false;

            if (username == "rootadmin")
            {
                result = true;
            }
            else
            {
                var user = db.a_user.FirstOrDefault(e => e.Username == username);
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
        /// Returns the company's EnableCustomerSku flag, or false when the company is missing.
        /// </summary>
        public static bool EnableCustomerSKU(int compid)
        {
            var db = new CyrivelDataEntities();
            bool result = false;
            var model = db.a_company.Find(compid);

            if (model != null)
            {
                result = model.EnableCustomerSku;
            }
            return result;
        }

        /// <summary>
        /// True only when the company's Code is "demo" in any letter case. A missing company, or a
        /// null or empty code, gives false.
        /// </summary>
        public static bool EnableGenerate(int compid)
        {
            var db = new CyrivelDataEntities();
            bool result = false;
            var model = db.a_company.Find(compid);

            if (model != null)
            {
                if (!string.IsNullOrEmpty(model.Code))
                {
                    if (model.Code.ToLower() == "demo")
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Walks from the user to their entity, the entity's group and the group's CompanyId, so
        /// the user's entity and entity group must exist. An unknown username gives 0.
        /// </summary>
        public static int GetCompanyId(string username)
        {
            var db = new CyrivelDataEntities();
            var result = 0;

            var user = db.a_user.FirstOrDefault(e => e.Username == username);
            if (user != null)
            {
                result = user.a_entity.a_entity_group.CompanyId;
            }
            return result;
        }

        /// <summary>
        /// An unknown user returns a single space, not an empty string, so checks for "" will not
        /// catch it.
        /// </summary>
        public static string GetCompanyName(string username)
        {
            var db = new CyrivelDataEntities();
            var result = " ";

            var user = db.a_user.FirstOrDefault(e => e.Username == username);
            if (user != null)
            {
                result = user.a_entity.a_entity_group.a_company.Name;
            }
            return result;
        }

        /// <summary>
        /// Like GetCompanyName, this returns " " for an unknown user.
        /// </summary>
        public static string GetCompanyCode(string username)
        {
            var db = new CyrivelDataEntities();
            var result = " ";

            var user = db.a_user.FirstOrDefault(e => e.Username == username);
            if (user != null)
            {
                result = user.a_entity.a_entity_group.a_company.Code;
            }
            return result;
        }

        /// <summary>
        /// Returns 0 for an unknown username. Callers here pass that on as CreatedBy.
        /// </summary>
        public static int GetUserId(string username)
        {
            var db = new CyrivelDataEntities();
            var result = 0;

            var user = db.a_user.FirstOrDefault(e => e.Username == username);
            if (user != null)
            {
                result = user.UserId;
            }
            return result;
        }

        /// <summary>
        /// Returns 0 for an unknown username, which hasApiAccess then uses as the group id.
        /// </summary>
        public static int GetUserGroupId(string username)
        {
            var db = new CyrivelDataEntities();
            var result = 0;

            var user = db.a_user.FirstOrDefault(e => e.Username == username);
            if (user != null)
            {
                result = user.UserGroupId;
            }
            return result;
        }

        /// <summary>
        /// A null uid matches no user, so the result is "".
        /// </summary>
        public static string GetUserName(int? uid)
        {
            var db = new CyrivelDataEntities();
            var result = "";
            var user = db.a_user.FirstOrDefault(e => e.UserId == uid);
            if (user != null)
            {
                result = user.Username;
            }
            return result;
        }

        /// <summary>
        /// Sums GeneratedQty over the active lines of one receiving. Any is checked first, so a
        /// receiving with no active lines returns 0 without running a Sum over an empty set in the
        /// database.
        /// </summary>
        public static decimal GetGeneratedQty(long id)
        {
            var db = new CyrivelDataEntities();
            decimal no = 0;
            bool b = db.a_receiving_detail.Any(s => s.ReceivingId == id && s.IsActive);
            if (b)
            {
                no = db.a_receiving_detail.Where(s => s.ReceivingId == id && s.IsActive).Sum(s => s.GeneratedQty);
            }

            return no;
        }

        /// <summary>
        /// Same pattern as GetGeneratedQty, summing ReceivedQty instead.
        /// </summary>
        public static decimal GetReceivedQty(long id)
        {
            var db = new CyrivelDataEntities();
            decimal no = 0;
            bool b = db.a_receiving_detail.Any(s => s.ReceivingId == id && s.IsActive);
            if (b)
            {
                no = db.a_receiving_detail.Where(s => s.ReceivingId == id && s.IsActive).Sum(s => s.ReceivedQty);
            }

            return no;
        }

        /// <summary>
        /// Returns the customer's Code column, or "" when the id is null or not found.
        /// </summary>
        public static string GetCustomerName(int? customerId)
        {
            var db = new CyrivelDataEntities();
            var result = "";
            var customer = db.a_customer.FirstOrDefault(e => e.CustomerId == customerId);
            if (customer != null)
            {
                result = customer.Code;
            }
            return result;
        }

        /// <summary>
        /// Returns the user's WarehouseId, or 0 for an unknown username.
        /// </summary>
        public static int GetUserWarehouseId(string username)
        {
            var db = new CyrivelDataEntities();
            var result = 0;

            var user = db.a_user.FirstOrDefault(e => e.Username == username);
            if (user != null)
            {
                result = user.WarehouseId;
            }
            return result;
        }

        /// <summary>
        /// Same as GetUserWarehouseId, but looks the user up by id.
        /// </summary>
        public static int GetUserWarehouseIdByUserId(int userId)
        {
            var db = new CyrivelDataEntities();
            var result = 0;

            var user = db.a_user.FirstOrDefault(e => e.UserId == userId);
            if (user != null)
            {
                result = user.WarehouseId;
            }
            return result;
        }

        /// <summary>
        /// System admins get every active warehouse whose entity group belongs to the company.
        /// Other users get the warehouses mapped to them for that company, with no IsActive filter
        /// on either the mapping or the warehouse. An unknown user gets an empty list.
        /// </summary>
        public static List<a_warehouse> GetWarehouseList(int compId, int userId)
        {
            var db = new CyrivelDataEntities();
            var wlist = new List<a_warehouse>();

            if (db.a_system_admin.Any(s => s.UserId == userId))
            {
                wlist = db.a_warehouse.Where(x => x.IsActive && x.a_entity.a_entity_group.CompanyId == compId).ToList();
            }
            else
            {
                var user = db.a_user.FirstOrDefault(x => x.UserId == userId);
                if (user != null)
                {
                    var wh = db.a_user_warehouse_map.Where(s => s.UserId == userId && s.CompanyId == compId).ToList();
                    foreach (var w in wh)
                    {
                        // Each mapping adds its warehouse, so two mappings to the same warehouse
                        // add it twice.
                        wlist.Add(w.a_warehouse);
                    }
                }
            }
            return wlist;
        }

        /// <summary>
        /// A null or non-positive id skips the query and returns "". The nullable comparison is
        /// false for null.
        /// </summary>
        public static string GetWarehouseCode(int? WarehouseId)
        {
            var db = new CyrivelDataEntities();
            var result = "";
            if (WarehouseId > 0)
            {
                var warehouse = db.a_warehouse.FirstOrDefault(e => e.WarehouseId == WarehouseId);
                if (warehouse != null)
                {
                    result = warehouse.Code;
                }
            }
            return result;
        }

        /// <summary>
        /// Same guard as GetWarehouseCode, returning the zone's Code.
        /// </summary>
        public static string GetZoneCode(int? ZoneId)
        {
            var db = new CyrivelDataEntities();
            var result = "";
            if (ZoneId > 0)
            {
                var zone = db.a_zone.FirstOrDefault(e => e.ZoneId == ZoneId);
                if (zone != null)
                {
                    result = zone.Code;
                }
            }
            return result;
        }

        /// <summary>
        /// Same guard, returning the UOM row's Code.
        /// </summary>
        public static string GetUOMCode(int? UomId)
        {
            var db = new CyrivelDataEntities();
            var result = "";
            if (UomId > 0)
            {
                var uom = db.a_item_uom.FirstOrDefault(e => e.ItemUomId == UomId);
                if (uom != null)
                {
                    result = uom.Code;
                }
            }
            return result;
        }

        /// <summary>
        /// Same guard, returning the bin's Code.
        /// </summary>
        public static string GetBinCode(int? BinId)
        {
            var db = new CyrivelDataEntities();
            var result = "";
            if (BinId > 0)
            {
                var bin = db.a_bin.FirstOrDefault(e => e.BinId == BinId);
                if (bin != null)
                {
                    result = bin.Code;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the code of the item's first active UOM row. With several active rows no
        /// ordering is given, so which one is returned is not fixed.
        /// </summary>
        public static string GetItemUOM(int itemMasterId)
        {
            var db = new CyrivelDataEntities();
            var result = "";

            var item = db.a_item_uom.FirstOrDefault(e => e.ItemMasterId == itemMasterId && e.IsActive == true);
            if (item != null)
            {
                result = item.Code;
            }
            return result;
        }

        /// <summary>
        /// Returns the code of the bin on the item's first active bin mapping, or "" when there is
        /// none.
        /// </summary>
        public static string GetItemBin(int itemMasterId)
        {
            var db = new CyrivelDataEntities();
            var result = "";

            var item = db.a_item_master_bin.FirstOrDefault(e => e.ItemMasterId == itemMasterId && e.IsActive == true);
            if (item != null)
            {
                result = item.a_bin.Code;
            }
            return result;
        }

        /// <summary>
        /// A non-positive id returns "" without a query.
        /// </summary>
        public static string GetPrinterCode(int PrinterId)
        {
            var db = new CyrivelDataEntities();
            var result = "";
            if (PrinterId > 0)
            {
                var printer = db.a_printer.FirstOrDefault(e => e.PrinterId == PrinterId);
                if (printer != null)
                {
                    result = printer.Code;
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the user's own printer when one is set. Otherwise it takes the first active printer
        /// in the table, from any company. That fallback needs at least one active printer to
        /// exist, because .PrinterId is read from the FirstOrDefault result. A non-positive id or
        /// unknown user returns 0.
        /// </summary>
        public static int GetUserDefaultPrinter(int UserId)
        {
            var db = new CyrivelDataEntities();
            var result = 0;
            if (UserId > 0)
            {
                var user = db.a_user.FirstOrDefault(e => e.UserId == UserId);
                if (user != null)
                {
                    var defaultPrinter = user.PrinterId.HasValue ? user.PrinterId.Value : db.a_printer.FirstOrDefault(s => s.IsActive == true).PrinterId;
                    result = defaultPrinter;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the vehicle's Code, or "" for a null or unknown id.
        /// </summary>
        public static string GetVehicleNumber(int? vehicleId)
        {
            var db = new CyrivelDataEntities();
            var result = "";
            var vehicle = db.a_vehicle.FirstOrDefault(e => e.VehicleId == vehicleId);
            if (vehicle != null)
            {
                result = vehicle.Code;
            }
            return result;
        }

        /// <summary>
        /// The warehouse may change until any active line has a received quantity above 0. A
        /// missing receiving also returns true.
        /// </summary>
        public static bool AllowReceivingWarehouseChange(long ReceivingId)
        {
            var db = new CyrivelDataEntities();
            var result = true;
            var model = db.a_receiving.Find(ReceivingId);
            if (model != null)
            {
                if (model.a_receiving_detail.Any(s => s.IsActive == true && s.ReceivedQty > 0))
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// A receiving serial can be cancelled only if nothing has happened to its item serial
        /// since it was received. The checks run in order, and the first one that fails gives
        /// false. A missing receiving serial gives true.
        /// </summary>
        public static bool AllowSerialCancellation(long ReceivingSerialId)
        {
            var db = new CyrivelDataEntities();
            var result = true;
            //Receiving Serial Id
            var serial = db.a_receiving_serial.Find(ReceivingSerialId);
            if (serial != null)
            {
                // The latest receiving of the same item serial is taken by CreatedDate. It is used
                // by the last check below.
                var latestReceivingSerial = db.a_receiving_serial.Where(s => s.ItemSerialId == serial.ItemSerialId).OrderByDescending(s => s.CreatedDate).FirstOrDefault();
                // A quantity that differs from the item serial's current quantity means part of it
                // has already been moved or consumed.
                if (serial.Qty != serial.a_item_serial.Qty)
                {
                    result = false;
                }
                else
                {
                    //case where the item has been further processed
                    if (!serial.a_item_serial.IsActive ||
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

                    //verify the item has been summersed or broken down
                    else if (db.a_item_serial.Any(s => s.OriginSerialId == serial.ItemSerialId && s.IsActive == true))
                    {
                        result = false;
                    }
                    //verify the item is a child serial
                    else if (serial.a_item_serial.ParentSerialId != null)
                    {
                        result = false;
                    }
                    //verify the serial id is the latest transaction
                    else if (serial.ReceivingSerialId != latestReceivingSerial.ReceivingSerialId)
                    {
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Turns the receiving's flags into a status label. The order of checks matters. Closed
        /// wins over Cancelled, because the Cancelled branch requires the order to be not closed. A
        /// combination no branch covers returns "N/A", for example received but not generated, or
        /// inactive with no other flag set.
        /// </summary>
        public static string GetReceivingOrderStatus(long ReceivingId)
        {
            var db = new CyrivelDataEntities();
            var result = "N/A";
            var model = db.a_receiving.FirstOrDefault(s => s.ReceivingId == ReceivingId);
            if (model != null)
            {
                if (model.IsGenerated && !model.IsReceived && !model.IsCancelled && !model.IsClosed)
                {
                    result = "Completed Generate";
                }
                else if (model.IsGenerated && model.IsReceived && !model.IsCancelled && !model.IsClosed)
                {
                    result = "Completed Receiving";
                }
                else if (model.IsCancelled && !model.IsClosed)
                {
                    result = "Cancelled";
                }
                else if ((!model.IsCancelled && model.IsClosed) || (model.IsCancelled && model.IsClosed))
                {
                    result = "Closed";
                }
                else if (model.IsActive && !model.IsGenerated && !model.IsReceived && !model.IsCancelled && !model.IsClosed)
                {
                    result = "Active";
                }
            }
            return result;
        }

        public static decimal GetReceivingOrderQty(long ReceivingId)
        {
            var db = new CyrivelDataEntities();
            var TotalQty = 0m;
            var model = db.a_receiving.FirstOrDefault(s => s.ReceivingId == ReceivingId);
            if (model != null)
            {
                // This sum runs over the loaded navigation collection in memory, so no active
                // lines simply gives 0.
                TotalQty = model.a_receiving_detail.Where(s => s.IsActive == true).Select(s => s.Qty).Sum();
            }
            return TotalQty;
        }

        public static decimal GetReceivingOrderReceivedQty(long ReceivingId)
        {
            var db = new CyrivelDataEntities();
            var ReceivedQty = 0m;
            var model = db.a_receiving.FirstOrDefault(s => s.ReceivingId == ReceivingId);
            if (model != null)
            {
                // Same in-memory sum as GetReceivingOrderQty, over ReceivedQty.
                ReceivedQty = model.a_receiving_detail.Where(s => s.IsActive == true).Select(s => s.ReceivedQty).Sum();
            }
            return ReceivedQty;
        }

        /// <summary>
        /// Returns the company's EnableUnitCost flag, or false when the company is missing.
        /// </summary>
        public static bool GetEnableUnitCost(int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            bool result = false;
            var model = db.a_company.Find(compid);

            if (model != null)
            {
                result = model.EnableUnitCost;
            }
            return result;
        }

        /// <summary>
        /// Returns the company's EnableUnitPrice flag, or false when the company is missing.
        /// </summary>
        public static bool GetEnableUnitPrice(int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            bool result = false;
            var model = db.a_company.Find(compid);

            if (model != null)
            {
                result = model.EnableUnitPrice;
            }
            return result;
        }

        /// <summary>
        /// Returns EnableUnitCostEdit, or false when the company is missing.
        /// </summary>
        public static bool GetEnableUnitCostEdit(int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            bool result = false;
            var model = db.a_company.Find(compid);

            if (model != null)
            {
                result = model.EnableUnitCostEdit;
            }
            return result;
        }

        /// <summary>
        /// Returns EnableUnitPriceEdit, or false when the company is missing.
        /// </summary>
        public static bool GetEnableUnitPriceEidt(int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            bool result = false;
            var model = db.a_company.Find(compid);

            if (model != null)
            {
                result = model.EnableUnitPriceEdit;
            }
            return result;
        }

        /// <summary>
        /// This flag is stored per user, not per company, and is false for an unknown user.
        /// </summary>
        public static bool GetAllowUnitCostView(int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            bool result = false;
            var model = db.a_user.Find(userId);

            if (model != null)
            {
                result = model.AllowUnitCostView;
            }
            return result;
        }

        /// <summary>
        /// Per-user flag, false for an unknown user.
        /// </summary>
        public static bool GetAllowUnitPriceView(int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            bool result = false;
            var model = db.a_user.Find(userId);

            if (model != null)
            {
                result = model.AllowUnitPriceView;
            }
            return result;
        }

        /// <summary>
        /// Reads the same company flag as EnableCustomerSKU.
        /// </summary>
        public static bool GetEnableCustomerSku(int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            bool result = false;
            var model = db.a_company.Find(compid);

            if (model != null)
            {
                result = model.EnableCustomerSku;
            }
            return result;
        }

        /// <summary>
        /// Returns EnableUOMConversion, or false when the company is missing.
        /// </summary>
        public static bool GetEnableUomConversion(int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            bool result = false;
            var model = db.a_company.Find(compid);

            if (model != null)
            {
                result = model.EnableUOMConversion;
            }
            return result;
        }

        /// <summary>
        /// Runs a Dapper query on the context's connection. Dapper opens the connection if it is
        /// closed, and the using block disposes it afterwards. Columns are mapped by name onto
        /// a_system_parameter. When no row matches, null is returned, because the query result
        /// replaces the placeholder object created first.
        /// </summary>
        public static async Task<a_system_parameter> GetSystemParameterAsync(int compId, string paramName)
        {
            var param = new a_system_parameter();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var sql = "SELECT * FROM a_system_parameter WHERE CompanyId = @CompId AND Name = @ParamName";
                param = await connection.QueryFirstOrDefaultAsync<a_system_parameter>(sql, new { CompId = compId, ParamName = paramName }).ConfigureAwait(false);
            }
            return param;
        }

        /// <summary>
        /// Same query on a connection the caller owns. It is not disposed here, and it may be open
        /// or closed. Returns null when no row matches.
        /// </summary>
        public static async Task<a_system_parameter> GetSystemParameterWithConnAsync(int compId, string paramName, DbConnection connection)
        {
            var param = new a_system_parameter();
            var sql = "SELECT * FROM a_system_parameter WHERE CompanyId = @CompId AND Name = @ParamName";
            param = await connection.QueryFirstOrDefaultAsync<a_system_parameter>(sql, new { CompId = compId, ParamName = paramName }).ConfigureAwait(false);
            return param;
        }

        /// <summary>
        /// Returns the zone's Code, like GetZoneCode, but takes a plain int and has no positive-id
        /// guard.
        /// </summary>
        public static string GetZoneName(int zoneId)
        {
            var db = new CyrivelDataEntities();
            var result = "";

            var zone = db.a_zone.FirstOrDefault(e => e.ZoneId == zoneId);
            if (zone != null)
            {
                result = zone.Code;
            }

            return result;
        }

        /// <summary>
        /// A non-positive id returns "". Otherwise the entity's Code is returned.
        /// </summary>
        public static string GetEntityName(int entityId)
        {
            var db = new CyrivelDataEntities();
            var result = "";

            if (entityId > 0)
            {
                var entity = db.a_entity.FirstOrDefault(s => s.EntityId == entityId);
                if (entity != null)
                {
                    result = entity.Code;
                }
            }

            return result;
        }

        /// <summary>
        /// System admins get every active entity, with no company filter. Other users get the
        /// active entities that own a warehouse mapped to them. The mapping query is nested inside
        /// the entity query, so the database runs both together.
        /// </summary>
        public static List<a_entity> GetUserEntityList(int userId)
        {
            var db = new CyrivelDataEntities();
            var entityList = new List<a_entity>();

            if (db.a_system_admin.Any(s => s.UserId == userId))
            {
                entityList.AddRange(db.a_entity.Where(s => s.IsActive == true).ToList());
            }
            else
            {
                var user_warehouse_map = db.a_user_warehouse_map.Where(s => s.UserId == userId);
                if (user_warehouse_map != null)
                {
                    entityList.AddRange(db.a_entity.Where(s => s.IsActive == true && user_warehouse_map.Any(x => x.a_warehouse.EntityId == s.EntityId)));
                }
            }
            return entityList;
        }

        /// <summary>
        /// Same split as GetWarehouseList, limited to one entity. System admins get its active
        /// warehouses, and other users get the warehouses mapped to them in that entity, with no
        /// IsActive filter.
        /// </summary>
        public static List<a_warehouse> GetEntityWarehouseList(int EntId, int userId)
        {
            var db = new CyrivelDataEntities();
            var wlist = new List<a_warehouse>();

            if (db.a_system_admin.Any(s => s.UserId == userId))
            {
                wlist = db.a_warehouse.Where(x => x.IsActive && x.EntityId == EntId).ToList();
            }
            else
            {
                var user = db.a_user.FirstOrDefault(x => x.UserId == userId);
                if (user != null)
                {
                    var wh = db.a_user_warehouse_map.Where(s => s.UserId == userId && s.a_warehouse.EntityId == EntId).ToList();
                    foreach (var w in wh)
                    {
                        wlist.Add(w.a_warehouse);
                    }
                }
            }
            return wlist;
        }

        /// <summary>
        /// When the user's company has EnableUserSKUChecking off, every SKU is returned, active
        /// ones only unless IncludeInactive is set. When it is on, system admins get the same full
        /// list, and other users get only their mapped SKUs, with IncludeInactive not applied. An
        /// unknown user gets an empty list.
        /// </summary>
        public static List<a_item_master> GetUserSKUList(int userId, bool IncludeInactive = false)
        {
            var db = new CyrivelDataEntities();
            var skuList = new List<a_item_master>();

            var user = db.a_user.Find(userId);
            if (user != null)
            {
                if (user.a_entity.a_entity_group.a_company.EnableUserSKUChecking)
                {
                    if (db.a_system_admin.Any(s => s.UserId == userId))
                    {
                        skuList = IncludeInactive ? db.a_item_master.ToList() : db.a_item_master.Where(x => x.IsActive).ToList();
                    }
                    else
                    {
                        skuList.AddRange(db.a_user_sku_map.Where(s => s.UserId == user.UserId).Select(s => s.a_item_master));
                    }
                }
                else
                {
                    skuList = IncludeInactive ? db.a_item_master.ToList() : db.a_item_master.Where(x => x.IsActive).ToList();
                }
            }
            return skuList;
        }

        /// <summary>
        /// Reads a boolean system parameter. initialValue is returned when the row is missing, when
        /// BitValue is null, or when the lookup throws. A parameter that only has a StringValue
        /// therefore gives the default.
        /// </summary>
        public static bool GetViewEnableFlag(int compId, string name, bool initialValue = true)
        {
            using (var db = new CyrivelDataEntities())
            {
                try
                {
                    var param = db.a_system_parameter.FirstOrDefault(s => s.CompanyId == compId && s.Name == name);
                    if (param != null)
                    {
                        if (param.BitValue.HasValue)
                        {
                            return param.BitValue.Value;
                        }
                        return initialValue;
                    }
                    else
                    {
                        return initialValue;
                    }
                }
                catch (Exception ex)
                {
                    return initialValue;
                }
            }
        }

        /// <summary>
        /// Returns true to hide the button. The action is matched by module Name, not controller.
        /// The button is hidden when the action is missing, when the user's group has no active
        /// grant for it, or on any error. An unknown or inactive user makes the UserGroupId read
        /// throw, which the catch turns into true. Super admins get no special case here.
        /// </summary>
        public static bool HideButton(int compId, int userId, string module, string actionName)
        {
            using (var db = new CyrivelDataEntities())
            {
                try
                {
                    var action = db.a_action.FirstOrDefault(s => s.CompanyId == compId && s.a_module.Name == module && s.Name == actionName);
                    var UserGroupId = db.a_user.FirstOrDefault(s => s.UserId == userId && s.IsActive == true).UserGroupId;
                    if (action == null)
                    {
                        return true;
                    }
                    else
                    {
                        var hide = db.a_user_action.FirstOrDefault(x => x.UserGroupId == UserGroupId && x.ActionId == action.ActionId && x.IsActive == true);
                        if (hide == null)
                        {
                            return true;
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns the multiplier of the item's matching active UOM, or 0 when none matches.
        /// </summary>
        public static decimal GetUomMultiplier(int itemmasterid, int itemuomid)
        {
            var db = new CyrivelDataEntities();
            decimal multiplier = 0;
            var uom = db.a_item_uom.FirstOrDefault(m => m.ItemMasterId == itemmasterid && m.ItemUomId == itemuomid && m.IsActive == true);

            if (uom != null)
            {
                multiplier = uom.Multiplier;
            }

            return multiplier;
        }

        /// <summary>
        /// Converts a quantity using the UOM multiplier. "multiply" in any letter case multiplies,
        /// and any other operator divides: 3 with multiplier 12 gives 36, and dividing 36 gives 3.
        /// A missing UOM or a 0 multiplier gives 0, which avoids dividing by zero. operators must
        /// not be null, because ToLower is called on it.
        /// </summary>
        public static decimal GetQuantity(string operators, decimal quantity, int itemmasterid, int itemuomid)
        {
            var db = new CyrivelDataEntities();
            decimal generatedQty = 0;
            var uom = db.a_item_uom.FirstOrDefault(m => m.ItemMasterId == itemmasterid && m.ItemUomId == itemuomid && m.IsActive == true);
            if (operators.ToLower() == "multiply")
            {
                if (uom != null)
                {
                    generatedQty = uom.Multiplier == 0 ? 0 : quantity * uom.Multiplier;
                }
            }
            else
            {
                if (uom != null)
                {
                    generatedQty = uom.Multiplier == 0 ? 0 : quantity / uom.Multiplier;
                }
            }
            return generatedQty;
        }
    }
}
