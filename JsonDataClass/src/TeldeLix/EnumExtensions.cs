/*
 * Turns enum members into display strings and gathers them into lists for the disposal, TPO,
 * adjustment, quarantine and conversion categories. GetEnumDescription does the conversion: it
 * finds the member's field by reflection and returns its Description attribute text, or the member
 * name when there is none. The list builders call it either over every value from Enum.GetValues
 * or over a fixed, hand-picked set of members. The quarantine and conversion helpers skip
 * descriptions and return plain member names. No state is shared, and each call builds a new list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;

namespace JsonDataClass.TeldeLix
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Finds the field through value.ToString(), which for a declared member is its name and so
        /// matches the field the enum declares for it. For example, a member marked
        /// [Description("X")] returns "X", and one without the attribute returns its own name.
        /// </summary>
        public static string GetEnumDescription(this Enum value)
        {
            var descriptionAttribute = value.GetType()
                                             .GetField(value.ToString())
                                             .GetCustomAttribute<DescriptionAttribute>();

            return descriptionAttribute != null ? descriptionAttribute.Description : value.ToString();
        }

        public static List<string> GetAllDisposalTypes()
        {
            var descriptions = new List<string>();

            // In-house descriptions come first in declared enum order, then the sales-return ones.
            // Nothing removes duplicates, so two members that share a description text appear
            // twice.
            foreach (DisposalInHouseAdjustmentType item in Enum.GetValues(typeof(DisposalInHouseAdjustmentType)))
            {
                descriptions.Add(item.GetEnumDescription());
            }

            foreach (DisposalSalesReturnAdjustmentType item in Enum.GetValues(typeof(DisposalSalesReturnAdjustmentType)))
            {
                descriptions.Add(item.GetEnumDescription());
            }

            return descriptions;
        }

        public static List<string> GetAllDisposalSalesReturnTypes()
        {
            var descriptions = new List<string>();

            // Holds only the sales-return half of the list built by GetAllDisposalTypes, in the
            // same order.
            foreach (DisposalSalesReturnAdjustmentType item in Enum.GetValues(typeof(DisposalSalesReturnAdjustmentType)))
            {
                descriptions.Add(item.GetEnumDescription());
            }

            return descriptions;
        }

        public static string GetSalesReturnFull()
        {
            // Reads from the disposal sales-return enum. The TPO getters further down use a
            // different enum with members of the same names, so their text can differ.
            return DisposalSalesReturnAdjustmentType.SalesReturn_Full.GetEnumDescription();
        }

        public static string GetSalesReturnPartial()
        {
            return DisposalSalesReturnAdjustmentType.SalesReturn_Partial.GetEnumDescription();
        }

        public static string GetSalesReturnLoose()
        {
            return DisposalSalesReturnAdjustmentType.SalesReturn_Loose.GetEnumDescription();
        }


        public static List<string> GetAllDisposalInHouseTypes()
        {
            var descriptions = new List<string>();

            // Holds only the in-house half of GetAllDisposalTypes, in the same order.
            foreach (DisposalInHouseAdjustmentType item in Enum.GetValues(typeof(DisposalInHouseAdjustmentType)))
            {
                descriptions.Add(item.GetEnumDescription());
            }

            return descriptions;
        }

        public static string GetInHouseFull()
        {
            return DisposalInHouseAdjustmentType.InHouse_Full.GetEnumDescription();
        }

        public static string GetInHousePartial()
        {
            return DisposalInHouseAdjustmentType.InHouse_Partial.GetEnumDescription();
        }

        public static string GetInHouseLoose()
        {
            return DisposalInHouseAdjustmentType.InHouse_Loose.GetEnumDescription();
        }


        public static List<string> GetAllTPOTypes()
        {
            var descriptions = new List<string>();

            // TPO in-house descriptions come first, then TPO sales-return ones.
            foreach (TPOInHouseAdjustmentType item in Enum.GetValues(typeof(TPOInHouseAdjustmentType)))
            {
                descriptions.Add(item.GetEnumDescription());
            }

            foreach (TPOSalesReturnAdjustmentType item in Enum.GetValues(typeof(TPOSalesReturnAdjustmentType)))
            {
                descriptions.Add(item.GetEnumDescription());
            }

            return descriptions;
        }

        public static List<string> GetAllTPOSalesReturnTypes()
        {
            var descriptions = new List<string>();

            foreach (TPOSalesReturnAdjustmentType item in Enum.GetValues(typeof(TPOSalesReturnAdjustmentType)))
            {
                descriptions.Add(item.GetEnumDescription());
            }

            return descriptions;
        }

        public static string GetTPOSalesReturnFull()
        {
            // Reads from TPOSalesReturnAdjustmentType, not from the disposal enum used by
            // GetSalesReturnFull.
            return TPOSalesReturnAdjustmentType.SalesReturn_Full.GetEnumDescription();
        }

        public static string GetTPOSalesReturnPartial()
        {
            return TPOSalesReturnAdjustmentType.SalesReturn_Partial.GetEnumDescription();
        }

        public static string GetTPOSalesReturnLoose()
        {
            return TPOSalesReturnAdjustmentType.SalesReturn_Loose.GetEnumDescription();
        }


        public static List<string> GetAllTPOAndADJInHouseTypes()
        {
            var descriptions = new List<string>();

            // Enumerates the whole ADJ enum after the TPO in-house values, so its ADJI and ADJO
            // members of every kind are included.
            foreach (TPOInHouseAdjustmentType item in Enum.GetValues(typeof(TPOInHouseAdjustmentType)))
            {
                descriptions.Add(item.GetEnumDescription());
            }

            foreach (ADJAdjustmentType item in Enum.GetValues(typeof(ADJAdjustmentType)))
            {
                descriptions.Add(item.GetEnumDescription());
            }

            return descriptions;
        }
        
        public static List<string> GetTPOAndADJInHousePartialTypes()
        {
            // Unlike GetTPOAndADJInHousePartial, this list starts with the TPO sales-return
            // partial description, so it has four entries instead of three.
            var descriptions = new List<string>
            {
                TPOSalesReturnAdjustmentType.SalesReturn_Partial.GetEnumDescription(),
                TPOInHouseAdjustmentType.InHouse_Partial.GetEnumDescription(),
                ADJAdjustmentType.ADJI_InHouse_Partial.GetEnumDescription(),
                ADJAdjustmentType.ADJO_InHouse_Partial.GetEnumDescription()
            };

            return descriptions;
        }

        public static List<string> GetTPOAndADJInHouseFull()
        {
            // Holds three fixed entries in this order: TPO in-house, then ADJI, then ADJO.
            // GetTPOAndADJInHousePartial and GetTPOAndADJInHouseLoose use the same order.
            var descriptions = new List<string>
            {
                TPOInHouseAdjustmentType.InHouse_Full.GetEnumDescription(),
                ADJAdjustmentType.ADJI_InHouse_Full.GetEnumDescription(),
                ADJAdjustmentType.ADJO_InHouse_Full.GetEnumDescription()
            };

            return descriptions;
        }

        public static List<string> GetTPOAndADJInHousePartial()
        {
            var descriptions = new List<string>
            {
                TPOInHouseAdjustmentType.InHouse_Partial.GetEnumDescription(),
                ADJAdjustmentType.ADJI_InHouse_Partial.GetEnumDescription(),
                ADJAdjustmentType.ADJO_InHouse_Partial.GetEnumDescription()
            };

            return descriptions;
        }

        public static List<string> GetTPOAndADJInHouseLoose()
        {
            // Same three-source order as the Full and Partial lists, with the Loose members.
            var descriptions = new List<string>
            {
                 TPOInHouseAdjustmentType.InHouse_Loose.GetEnumDescription(),
                ADJAdjustmentType.ADJI_InHouse_Loose.GetEnumDescription(),
                ADJAdjustmentType.ADJO_InHouse_Loose.GetEnumDescription()
            };

            return descriptions;
        }


        //Quarantine type
        public static List<string> GetAllQuarantineTypes()
        {
            var strings = new List<string>();

            // Adds member names, not descriptions, so any Description attribute on QuarantineType
            // has no effect here.
            foreach (QuarantineType item in Enum.GetValues(typeof(QuarantineType)))
            {
                strings.Add(item.ToString());
            }

            return strings;
        }

        public static List<string> GetAllConversionTypes()
        {
            // Lists only QCON and ECON, in that order, as their member names. Adding a member to
            // ConversionType does not change this list.
            return new List<string> { ConversionType.QCON.ToString() , ConversionType.ECON.ToString()};
        }

        public static string GetQconConversionType()
        {
            // Returns the member name, the same string as the first entry of
            // GetAllConversionTypes.
            return ConversionType.QCON.ToString();
        }

        public static string GetEconConversionType()
        {
            // Returns the member name, the same string as the second entry of
            // GetAllConversionTypes.
            return ConversionType.ECON.ToString();
        }
        
    }
}
