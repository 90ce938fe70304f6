using System.Collections.Generic;

namespace Cyrivel.Data.Models
{
    /// <summary>
    /// Per-company settings bundle: the company record and its system parameters.
    /// </summary>
    public class GlobalVariable
    {
        /// <summary>
        /// Both members start non-null so readers need no null checks.
        /// </summary>
        public GlobalVariable()
        {
            this.Company = new Cyrivel.Data.Model.a_company();
            this.SystemParameters = new List<Cyrivel.Data.Model.a_system_parameter>();

        }

        public Cyrivel.Data.Model.a_company Company { get; set; }
        public List<Cyrivel.Data.Model.a_system_parameter> SystemParameters { get; set; }
    }
}
