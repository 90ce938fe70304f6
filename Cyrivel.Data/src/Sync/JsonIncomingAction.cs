/*
 * Envelope for incoming a_action rows. Success and Message give the outcome, and the constructor
 * makes Actions an empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingAction
    {
        public JsonIncomingAction()
        {
            Actions = new List<a_action>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_action> Actions { get; set; }
    }
}
