// Stand-in for MySql.Data.EntityFramework: the EDM canonical functions written as MariaDB SQL
// (own code, written for this project; not the package's source).
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;

namespace MySql.Data.EntityFramework
{
    /// <summary>
    /// Maps the canonical (Edm.*) functions EF puts in command trees to MariaDB expressions. The
    /// arguments are already SQL. DiffXxx follow EF's boundary-counting semantics.
    /// </summary>
    internal static class CanonicalFunctions
    {
        public static string Translate(string name, IList<string> a, DbFunctionExpression expression)
        {
            switch (name)
            {
                // strings
                case "Concat": return "CONCAT(" + string.Join(", ", a) + ")";
                case "Contains": return "(LOCATE(" + a[1] + ", " + a[0] + ") > 0)";
                case "StartsWith": return "(LOCATE(" + a[1] + ", " + a[0] + ") = 1)";
                case "EndsWith": return "(RIGHT(" + a[0] + ", CHAR_LENGTH(" + a[1] + ")) = " + a[1] + ")";
                case "IndexOf": return "LOCATE(" + a[0] + ", " + a[1] + ")";
                case "Left": return "LEFT(" + a[0] + ", " + a[1] + ")";
                case "Right": return "RIGHT(" + a[0] + ", " + a[1] + ")";
                case "Length": return "CHAR_LENGTH(" + a[0] + ")";
                case "LTrim": return "LTRIM(" + a[0] + ")";
                case "RTrim": return "RTRIM(" + a[0] + ")";
                case "Trim": return "TRIM(" + a[0] + ")";
                case "Replace": return "REPLACE(" + a[0] + ", " + a[1] + ", " + a[2] + ")";
                case "Reverse": return "REVERSE(" + a[0] + ")";
                case "Substring": return "SUBSTRING(" + a[0] + ", " + a[1] + ", " + a[2] + ")";
                case "ToLower": return "LOWER(" + a[0] + ")";
                case "ToUpper": return "UPPER(" + a[0] + ")";

                // date and time parts
                case "Year": return "YEAR(" + a[0] + ")";
                case "Month": return "MONTH(" + a[0] + ")";
                case "Day": return "DAY(" + a[0] + ")";
                case "Hour": return "HOUR(" + a[0] + ")";
                case "Minute": return "MINUTE(" + a[0] + ")";
                case "Second": return "SECOND(" + a[0] + ")";
                case "Millisecond": return "(MICROSECOND(" + a[0] + ") DIV 1000)";
                case "DayOfYear": return "DAYOFYEAR(" + a[0] + ")";
                // EF defines this function as the offset in minutes of a DateTimeOffset value, but
                // this stub returns the constant 0 for every argument.
                case "GetTotalOffsetMinutes": return "0";
                case "CurrentDateTime": return "NOW(6)";
                case "CurrentUtcDateTime": return "UTC_TIMESTAMP(6)";
                case "CurrentDateTimeOffset": return "NOW(6)";
                case "TruncateTime": return "DATE(" + a[0] + ")";
                case "CreateDateTime":
                    return "(TIMESTAMP(MAKEDATE(" + a[0] + ", 1)) + INTERVAL (" + a[1] + " - 1) MONTH + INTERVAL (" + a[2] + " - 1) DAY + INTERVAL "
                        + a[3] + " HOUR + INTERVAL " + a[4] + " MINUTE + INTERVAL ROUND(" + a[5] + " * 1000000) MICROSECOND)";
                // EF passes the time zone offset as a seventh argument. This stub ignores it and
                // builds the same local timestamp as CreateDateTime, so the offset is lost.
                case "CreateDateTimeOffset":
                    return "(TIMESTAMP(MAKEDATE(" + a[0] + ", 1)) + INTERVAL (" + a[1] + " - 1) MONTH + INTERVAL (" + a[2] + " - 1) DAY + INTERVAL "
                        + a[3] + " HOUR + INTERVAL " + a[4] + " MINUTE + INTERVAL ROUND(" + a[5] + " * 1000000) MICROSECOND)";
                case "CreateTime":
                    return "MAKETIME(" + a[0] + ", " + a[1] + ", " + a[2] + ")";

                // date arithmetic
                case "AddYears": return "DATE_ADD(" + a[0] + ", INTERVAL " + a[1] + " YEAR)";
                case "AddMonths": return "DATE_ADD(" + a[0] + ", INTERVAL " + a[1] + " MONTH)";
                case "AddDays": return "DATE_ADD(" + a[0] + ", INTERVAL " + a[1] + " DAY)";
                case "AddHours": return "DATE_ADD(" + a[0] + ", INTERVAL " + a[1] + " HOUR)";
                case "AddMinutes": return "DATE_ADD(" + a[0] + ", INTERVAL " + a[1] + " MINUTE)";
                case "AddSeconds": return "DATE_ADD(" + a[0] + ", INTERVAL " + a[1] + " SECOND)";
                case "AddMilliseconds": return "DATE_ADD(" + a[0] + ", INTERVAL (" + a[1] + " * 1000) MICROSECOND)";
                case "AddMicroseconds": return "DATE_ADD(" + a[0] + ", INTERVAL " + a[1] + " MICROSECOND)";
                case "AddNanoseconds": return "DATE_ADD(" + a[0] + ", INTERVAL (" + a[1] + " DIV 1000) MICROSECOND)";
                case "DiffYears": return "(YEAR(" + a[1] + ") - YEAR(" + a[0] + "))";
                case "DiffMonths": return "((YEAR(" + a[1] + ") - YEAR(" + a[0] + ")) * 12 + MONTH(" + a[1] + ") - MONTH(" + a[0] + "))";
                case "DiffDays": return "DATEDIFF(" + a[1] + ", " + a[0] + ")";
                case "DiffHours": return "TIMESTAMPDIFF(HOUR, " + Truncated(a[0], "%Y-%m-%d %H:00:00") + ", " + Truncated(a[1], "%Y-%m-%d %H:00:00") + ")";
                case "DiffMinutes": return "TIMESTAMPDIFF(MINUTE, " + Truncated(a[0], "%Y-%m-%d %H:%i:00") + ", " + Truncated(a[1], "%Y-%m-%d %H:%i:00") + ")";
                case "DiffSeconds": return "TIMESTAMPDIFF(SECOND, " + Truncated(a[0], "%Y-%m-%d %H:%i:%s") + ", " + Truncated(a[1], "%Y-%m-%d %H:%i:%s") + ")";
                case "DiffMilliseconds": return "(TIMESTAMPDIFF(MICROSECOND, " + a[0] + ", " + a[1] + ") DIV 1000)";
                case "DiffMicroseconds": return "TIMESTAMPDIFF(MICROSECOND, " + a[0] + ", " + a[1] + ")";
                case "DiffNanoseconds": return "(TIMESTAMPDIFF(MICROSECOND, " + a[0] + ", " + a[1] + ") * 1000)";

                // math
                case "Abs": return "ABS(" + a[0] + ")";
                case "Ceiling": return "CEILING(" + a[0] + ")";
                case "Floor": return "FLOOR(" + a[0] + ")";
                case "Round": return a.Count == 1 ? "ROUND(" + a[0] + ")" : "ROUND(" + a[0] + ", " + a[1] + ")";
                case "Truncate": return "TRUNCATE(" + a[0] + ", " + a[1] + ")";
                case "Power": return "POWER(" + a[0] + ", " + a[1] + ")";

                // bitwise
                case "BitwiseAnd": return "(" + a[0] + " & " + a[1] + ")";
                case "BitwiseOr": return "(" + a[0] + " | " + a[1] + ")";
                case "BitwiseXor": return "(" + a[0] + " ^ " + a[1] + ")";
                case "BitwiseNot": return "(~" + a[0] + ")";

                case "NewGuid": return "UUID()";

                // aggregates used as plain functions over a subquery column
                case "Count":
                case "BigCount": return "COUNT(" + (a.Count == 0 ? "*" : a[0]) + ")";
                case "Sum": return "SUM(" + a[0] + ")";
                case "Avg": return "AVG(" + a[0] + ")";
                case "Min": return "MIN(" + a[0] + ")";
                case "Max": return "MAX(" + a[0] + ")";
                case "StDev": return "STDDEV_SAMP(" + a[0] + ")";
                case "StDevP": return "STDDEV_POP(" + a[0] + ")";
                case "Var": return "VAR_SAMP(" + a[0] + ")";
                case "VarP": return "VAR_POP(" + a[0] + ")";
            }
            throw new NotSupportedException("The canonical function 'Edm." + name + "' is not supported by the MySQL provider.");
        }

        private static string Truncated(string value, string format)
        {
            return "DATE_FORMAT(" + value + ", '" + format + "')";
        }
    }
}
