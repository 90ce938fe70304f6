// Stand-in for MySql.Data.EntityFramework: the EF6 provider manifest of MariaDB/MySQL store types
// (own code, written for this project; not the package's source).
using System;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Text;
using System.Xml;

namespace MySql.Data.EntityFramework
{
    /// <summary>
    /// Describes the store types and built-in functions of MariaDB for EF6. The types come from the
    /// embedded ProviderManifest.xml; GetEdmType / GetStoreType map between them and EDM types.
    /// Any manifest token is accepted (MariaDB and the MySQL versions share one type system here).
    /// </summary>
    public class MySqlProviderManifest : DbXmlEnabledProviderManifest
    {
        internal const string ManifestResourceName = "MySql.Data.EntityFramework.ProviderManifest.xml";
        internal const char LikeEscapeChar = '~';

        public MySqlProviderManifest(string manifestToken)
            : base(GetManifestReader())
        {
            Token = manifestToken;
        }

        public string Token { get; private set; }

        private static XmlReader GetManifestReader()
        {
            var stream = typeof(MySqlProviderManifest).Assembly.GetManifestResourceStream(ManifestResourceName);
            if (stream == null)
                throw new ProviderIncompatibleException("The MySQL provider manifest resource is missing.");
            return XmlReader.Create(stream);
        }

        /// <summary>
        /// Unlike the real MySqlProviderManifest, which returns its embedded store schema
        /// definition and mapping for these information types, this stub throws
        /// ProviderIncompatibleException for them. Tools that read the store schema through the
        /// provider therefore cannot run against it.
        /// </summary>
        protected override XmlReader GetDbInformation(string informationType)
        {
            // Only design-time tools ask for the store schema definition and mapping.
            if (informationType == StoreSchemaDefinition || informationType == StoreSchemaMapping
                || informationType == StoreSchemaDefinitionVersion3 || informationType == StoreSchemaMappingVersion3)
                throw new ProviderIncompatibleException("The MySQL provider stand-in has no store schema definition (design-time only).");
            if (informationType == ConceptualSchemaDefinition || informationType == ConceptualSchemaDefinitionVersion3)
                return null;
            throw new ProviderIncompatibleException("Unknown provider information type: " + informationType);
        }

        public override bool SupportsEscapingLikeArgument(out char escapeCharacter)
        {
            escapeCharacter = LikeEscapeChar;
            return true;
        }

        public override string EscapeLikeArgument(string argument)
        {
            if (argument == null)
                throw new ArgumentNullException("argument");
            var sb = new StringBuilder(argument.Length);
            foreach (var c in argument)
            {
                if (c == '%' || c == '_' || c == LikeEscapeChar)
                    sb.Append(LikeEscapeChar);
                sb.Append(c);
            }
            return sb.ToString();
        }

        public override bool SupportsInExpression()
        {
            return true;
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            if (storeType == null)
                throw new ArgumentNullException("storeType");
            var storeTypeName = storeType.EdmType.Name.ToLowerInvariant();
            PrimitiveType edmPrimitiveType;
            if (!StoreTypeNameToEdmPrimitiveType.TryGetValue(storeTypeName, out edmPrimitiveType))
                throw new ArgumentException("The store type '" + storeTypeName + "' is not supported by the MySQL provider.");

            int maxLength;
            bool hasMaxLength = TryGetInt(storeType, "MaxLength", out maxLength);
            switch (storeTypeName)
            {
                case "char":
                case "nchar":
                    return hasMaxLength
                        ? TypeUsage.CreateStringTypeUsage(edmPrimitiveType, true, true, maxLength)
                        : TypeUsage.CreateStringTypeUsage(edmPrimitiveType, true, true);
                case "varchar":
                case "nvarchar":
                    return hasMaxLength
                        ? TypeUsage.CreateStringTypeUsage(edmPrimitiveType, true, false, maxLength)
                        : TypeUsage.CreateStringTypeUsage(edmPrimitiveType, true, false);
                case "tinytext":
                    return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, true, false, 255);
                case "text":
                    return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, true, false, 65535);
                case "mediumtext":
                    return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, true, false, 16777215);
                case "longtext":
                case "json":
                case "enum":
                case "set":
                    return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, true, false);
                case "binary":
                    return hasMaxLength
                        ? TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, true, maxLength)
                        : TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, true);
                case "varbinary":
                    return hasMaxLength
                        ? TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, false, maxLength)
                        : TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, false);
                case "tinyblob":
                    return TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, false, 255);
                case "blob":
                    return TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, false, 65535);
                case "mediumblob":
                    return TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, false, 16777215);
                case "longblob":
                    return TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, false);
                case "decimal":
                case "numeric":
                    {
                        int precision, scale;
                        if (TryGetInt(storeType, "Precision", out precision) && TryGetInt(storeType, "Scale", out scale))
                            return TypeUsage.CreateDecimalTypeUsage(edmPrimitiveType, (byte)precision, (byte)scale);
                        return TypeUsage.CreateDecimalTypeUsage(edmPrimitiveType);
                    }
                case "ubigint":
                    return TypeUsage.CreateDecimalTypeUsage(edmPrimitiveType, 20, 0);
                case "datetime":
                case "timestamp":
                case "date":
                    {
                        int precision;
                        return TypeUsage.CreateDateTimeTypeUsage(edmPrimitiveType,
                            TryGetInt(storeType, "Precision", out precision) ? (byte?)precision : null);
                    }
                case "time":
                    {
                        int precision;
                        return TypeUsage.CreateTimeTypeUsage(edmPrimitiveType,
                            TryGetInt(storeType, "Precision", out precision) ? (byte?)precision : null);
                    }
                case "datetimeoffset":
                    {
                        int precision;
                        return TypeUsage.CreateDateTimeOffsetTypeUsage(edmPrimitiveType,
                            TryGetInt(storeType, "Precision", out precision) ? (byte?)precision : null);
                    }
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edmPrimitiveType);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            if (edmType == null)
                throw new ArgumentNullException("edmType");
            var primitiveType = edmType.EdmType as PrimitiveType;
            if (primitiveType == null)
                throw new ArgumentException("The MySQL provider can only map primitive types, not '" + edmType.EdmType.FullName + "'.");

            switch (primitiveType.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Boolean:
                    return Store("bool");
                case PrimitiveTypeKind.SByte:
                    return Store("tinyint");
                case PrimitiveTypeKind.Byte:
                    return Store("utinyint");
                case PrimitiveTypeKind.Int16:
                    return Store("smallint");
                case PrimitiveTypeKind.Int32:
                    return Store("int");
                case PrimitiveTypeKind.Int64:
                    return Store("bigint");
                case PrimitiveTypeKind.Single:
                    return Store("float");
                case PrimitiveTypeKind.Double:
                    return Store("double");
                case PrimitiveTypeKind.Guid:
                    return Store("guid");
                case PrimitiveTypeKind.Decimal:
                    {
                        int precision, scale;
                        if (!TryGetInt(edmType, "Precision", out precision)) precision = 18;
                        if (!TryGetInt(edmType, "Scale", out scale)) scale = 2;
                        return TypeUsage.CreateDecimalTypeUsage(StoreTypeNameToStorePrimitiveType["decimal"], (byte)precision, (byte)scale);
                    }
                case PrimitiveTypeKind.DateTime:
                    {
                        int precision;
                        return TypeUsage.CreateDateTimeTypeUsage(StoreTypeNameToStorePrimitiveType["datetime"],
                            TryGetInt(edmType, "Precision", out precision) ? (byte?)precision : null);
                    }
                case PrimitiveTypeKind.DateTimeOffset:
                    {
                        int precision;
                        return TypeUsage.CreateDateTimeTypeUsage(StoreTypeNameToStorePrimitiveType["timestamp"],
                            TryGetInt(edmType, "Precision", out precision) ? (byte?)precision : null);
                    }
                case PrimitiveTypeKind.Time:
                    {
                        int precision;
                        return TypeUsage.CreateTimeTypeUsage(StoreTypeNameToStorePrimitiveType["time"],
                            TryGetInt(edmType, "Precision", out precision) ? (byte?)precision : null);
                    }
                case PrimitiveTypeKind.String:
                    {
                        bool fixedLength = GetBool(edmType, "FixedLength", false);
                        int maxLength;
                        bool hasMax = TryGetInt(edmType, "MaxLength", out maxLength);
                        if (fixedLength && hasMax && maxLength <= 255)
                            return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["char"], true, true, maxLength);
                        if (hasMax && maxLength <= 16383)
                            return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["varchar"], true, false, maxLength);
                        if (hasMax && maxLength <= 65535)
                            return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["text"], true, false, 65535);
                        if (hasMax && maxLength <= 16777215)
                            return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["mediumtext"], true, false, 16777215);
                        return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["longtext"], true, false);
                    }
                case PrimitiveTypeKind.Binary:
                    {
                        bool fixedLength = GetBool(edmType, "FixedLength", false);
                        int maxLength;
                        bool hasMax = TryGetInt(edmType, "MaxLength", out maxLength);
                        if (fixedLength && hasMax && maxLength <= 255)
                            return TypeUsage.CreateBinaryTypeUsage(StoreTypeNameToStorePrimitiveType["binary"], true, maxLength);
                        if (hasMax && maxLength <= 65535)
                            return TypeUsage.CreateBinaryTypeUsage(StoreTypeNameToStorePrimitiveType["varbinary"], false, maxLength);
                        return TypeUsage.CreateBinaryTypeUsage(StoreTypeNameToStorePrimitiveType["longblob"], false);
                    }
                default:
                    throw new NotSupportedException("The EDM type '" + primitiveType.Name + "' has no MySQL store type.");
            }
        }

        private TypeUsage Store(string name)
        {
            return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType[name]);
        }

        internal static bool TryGetInt(TypeUsage type, string facetName, out int value)
        {
            value = 0;
            Facet facet;
            if (type.Facets.TryGetValue(facetName, false, out facet) && facet.Value != null && !facet.IsUnbounded)
            {
                try
                {
                    value = Convert.ToInt32(facet.Value);
                    return true;
                }
                catch (InvalidCastException)
                {
                    return false;
                }
            }
            return false;
        }

        internal static bool GetBool(TypeUsage type, string facetName, bool defaultValue)
        {
            Facet facet;
            if (type.Facets.TryGetValue(facetName, false, out facet) && facet.Value is bool)
                return (bool)facet.Value;
            return defaultValue;
        }
    }
}
