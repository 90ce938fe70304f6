/*
 * Holds one notification definition as plain get/set properties, with a flag for whether it uses
 * approval levels.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_notification
    {
		public j_notification()
		{
		}       

		public System.Int32 NotificationId {get; set;}
		public System.Int32 CompanyId {get; set;}
		public System.String Name {get; set;}
		public System.Boolean HasApprovalLevel {get; set;}
		public System.Boolean IsActive {get; set;}
    }
}
