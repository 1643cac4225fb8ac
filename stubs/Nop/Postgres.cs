// Stand-in EF6 provider for PostgreSQL over Npgsql (no EF6 provider for PostgreSQL is served): a provider
// manifest for the column types that the plug-in's entity uses, SQL for the command trees that its calls
// produce (a filtered query with a limit, an insert returning the key, an update), values always as
// parameters, and the CREATE TABLE script. It does nothing more than the plug-in needs.
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Npgsql;

namespace Nop.Data
{
    /// <summary>Registers the provider with EF: provider services, provider factory, connection factory.</summary>
    public class PostgreSqlDbConfiguration : DbConfiguration
    {
        public const string ProviderName = "Npgsql";

        public PostgreSqlDbConfiguration()
        {
            SetProviderFactory(ProviderName, NpgsqlFactory.Instance);
            SetProviderServices(ProviderName, PostgreSqlProviderServices.Instance);
            SetDefaultConnectionFactory(new PostgreSqlConnectionFactory());
        }
    }

    public class PostgreSqlConnectionFactory : IDbConnectionFactory
    {
        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            return new NpgsqlConnection(nameOrConnectionString);
        }
    }

    public class PostgreSqlProviderManifest : DbXmlEnabledProviderManifest
    {
        private const string ManifestXml =
@"<?xml version='1.0' encoding='utf-8'?>
<ProviderManifest Namespace='PostgreSql' xmlns='http://schemas.microsoft.com/ado/2006/04/edm/providermanifest'>
  <Types>
    <Type Name='int4' PrimitiveTypeKind='Int32' />
    <Type Name='uuid' PrimitiveTypeKind='Guid' />
    <Type Name='bool' PrimitiveTypeKind='Boolean' />
    <Type Name='timestamp' PrimitiveTypeKind='DateTime'>
      <FacetDescriptions>
        <Precision Minimum='0' Maximum='6' DefaultValue='6' Constant='false' />
      </FacetDescriptions>
    </Type>
    <Type Name='text' PrimitiveTypeKind='String'>
      <FacetDescriptions>
        <MaxLength Minimum='1' Maximum='10485760' DefaultValue='10485760' Constant='false' />
        <Unicode DefaultValue='true' Constant='true' />
        <FixedLength DefaultValue='false' Constant='true' />
      </FacetDescriptions>
    </Type>
    <Type Name='numeric' PrimitiveTypeKind='Decimal'>
      <FacetDescriptions>
        <Precision Minimum='1' Maximum='38' DefaultValue='18' Constant='false' />
        <Scale Minimum='0' Maximum='38' DefaultValue='2' Constant='false' />
      </FacetDescriptions>
    </Type>
  </Types>
</ProviderManifest>";

        public PostgreSqlProviderManifest()
            : base(XmlReader.Create(new StringReader(ManifestXml)))
        {
        }

        /// <summary>
        /// Only six primitive kinds map to a store type; any other, such as Int64 or Double, throws
        /// NotSupportedException, where a full EF provider maps every primitive kind.
        /// </summary>
        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            switch (kind)
            {
                case PrimitiveTypeKind.Int32:
                    return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["int4"]);
                case PrimitiveTypeKind.Guid:
                    return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["uuid"]);
                case PrimitiveTypeKind.Boolean:
                    return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["bool"]);
                case PrimitiveTypeKind.DateTime:
                    return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["timestamp"]);
                case PrimitiveTypeKind.String:
                    var text = StoreTypeNameToStorePrimitiveType["text"];
                    var maxLength = edmType.Facets["MaxLength"];
                    if (!maxLength.IsUnbounded)
                        return TypeUsage.CreateStringTypeUsage(text, true, false, (int)maxLength.Value);
                    return TypeUsage.CreateStringTypeUsage(text, true, false);
                case PrimitiveTypeKind.Decimal:
                    return TypeUsage.CreateDecimalTypeUsage(StoreTypeNameToStorePrimitiveType["numeric"],
                        (byte)edmType.Facets["Precision"].Value, (byte)edmType.Facets["Scale"].Value);
                default:
                    throw new NotSupportedException("No PostgreSQL type for " + kind);
            }
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var kind = ((PrimitiveType)storeType.EdmType).PrimitiveTypeKind;
            return TypeUsage.CreateDefaultTypeUsage(PrimitiveType.GetEdmPrimitiveType(kind));
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            throw new NotSupportedException(informationType);
        }
    }

    public class PostgreSqlProviderServices : DbProviderServices
    {
        public static readonly PostgreSqlProviderServices Instance = new PostgreSqlProviderServices();

        public static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The connection is ignored and one fixed token comes back; SQL Server's EF provider, by
        /// contrast, reads the server version from the connection to choose its token.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "PostgreSQL";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return new PostgreSqlProviderManifest();
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var command = new NpgsqlCommand();
            foreach (var parameter in commandTree.Parameters)
                command.Parameters.Add(new NpgsqlParameter { ParameterName = parameter.Key, DbType = SqlGenerator.DbTypeOf(parameter.Value) });
            command.CommandText = new SqlGenerator(command).Generate(commandTree);
            return CreateCommandDefinition(command);
        }

        /// <summary>CREATE TABLE for every table of the model; a store-generated identity key is an identity column.</summary>
        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection)
        {
            // Only the script is overridden, so DbCreateDatabase, DbDatabaseExists and
            // DbDeleteDatabase keep the base versions, which throw ProviderIncompatibleException;
            // the schema of each set is not used in the table name.
            var script = new StringBuilder();
            foreach (var set in storeItemCollection.GetItems<EntityContainer>().SelectMany(c => c.BaseEntitySets.OfType<EntitySet>()))
            {
                var columns = set.ElementType.Properties.Select(p => QuoteIdentifier(p.Name) + " " + ColumnType(p)
                    + (p.Nullable ? "" : " NOT NULL")
                    + (p.StoreGeneratedPattern == StoreGeneratedPattern.Identity ? " GENERATED BY DEFAULT AS IDENTITY" : "")).ToList();
                columns.Add("PRIMARY KEY (" + string.Join(", ", set.ElementType.KeyMembers.Select(k => QuoteIdentifier(k.Name))) + ")");
                script.AppendLine("CREATE TABLE " + QuoteIdentifier(set.Table ?? set.Name) + " (" + string.Join(", ", columns) + ");");
            }
            return script.ToString();
        }

        private static string ColumnType(EdmProperty property)
        {
            switch (property.TypeName)
            {
                case "text":
                    return property.IsMaxLength ? "text" : "varchar(" + property.MaxLength + ")";
                case "numeric":
                    return "numeric(" + property.Precision + "," + property.Scale + ")";
                default:
                    return property.TypeName;
            }
        }
    }

    /// <summary>SQL for the command trees that the plug-in produces; every constant becomes a parameter.</summary>
    internal class SqlGenerator
    {
        private readonly NpgsqlCommand _command;

        public SqlGenerator(NpgsqlCommand command)
        {
            this._command = command;
        }

        public static System.Data.DbType DbTypeOf(TypeUsage type)
        {
            switch (((PrimitiveType)type.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Int32: return System.Data.DbType.Int32;
                case PrimitiveTypeKind.Guid: return System.Data.DbType.Guid;
                case PrimitiveTypeKind.Boolean: return System.Data.DbType.Boolean;
                case PrimitiveTypeKind.Decimal: return System.Data.DbType.Decimal;
                case PrimitiveTypeKind.DateTime: return System.Data.DbType.DateTime;
                case PrimitiveTypeKind.String: return System.Data.DbType.String;
                default: throw new NotSupportedException("No parameter type for " + type.EdmType.Name);
            }
        }

        public string Generate(DbCommandTree tree)
        {
            // Only query, insert and update trees are handled; delete and function trees throw
            // NotSupportedException, where a full EF provider translates them.
            switch (tree)
            {
                case DbQueryCommandTree query:
                    return Relational(query.Query);
                case DbInsertCommandTree insert:
                    return "INSERT INTO " + Target(insert.Target)
                        + " (" + string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(c => Column(c.Property))) + ")"
                        + " VALUES (" + string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(c => Scalar(c.Value))) + ")"
                        + Returning(insert.Returning);
                case DbUpdateCommandTree update:
                    return "UPDATE " + Target(update.Target)
                        + " SET " + string.Join(", ", update.SetClauses.Cast<DbSetClause>().Select(c => Column(c.Property) + " = " + Scalar(c.Value)))
                        + " WHERE " + Scalar(update.Predicate)
                        + Returning(update.Returning);
                default:
                    throw new NotSupportedException(tree.GetType().Name);
            }
        }

        private string Target(DbExpressionBinding target)
        {
            return Table((DbScanExpression)target.Expression) + " AS " + PostgreSqlProviderServices.QuoteIdentifier(target.VariableName);
        }

        private static string Table(DbScanExpression scan)
        {
            var set = (EntitySet)scan.Target;
            return PostgreSqlProviderServices.QuoteIdentifier(set.Table ?? set.Name);
        }

        private static string Column(DbExpression property)
        {
            return PostgreSqlProviderServices.QuoteIdentifier(((DbPropertyExpression)property).Property.Name);
        }

        private string Returning(DbExpression returning)
        {
            return returning == null ? "" : " RETURNING " + Columns(returning);
        }

        private string Columns(DbExpression projection)
        {
            var row = (RowType)projection.ResultType.EdmType;
            var arguments = ((DbNewInstanceExpression)projection).Arguments;
            return string.Join(", ", arguments.Select((a, i) => Scalar(a) + " AS " + PostgreSqlProviderServices.QuoteIdentifier(row.Properties[i].Name)));
        }

        private string From(DbExpressionBinding binding)
        {
            return "(" + Relational(binding.Expression) + ") AS " + PostgreSqlProviderServices.QuoteIdentifier(binding.VariableName);
        }

        private string Relational(DbExpression expression)
        {
            // Only scans, filters, projections and limits are handled; sorts, joins, skips,
            // grouping and every other relational expression throw NotSupportedException.
            switch (expression)
            {
                case DbScanExpression scan:
                    return "SELECT * FROM " + Table(scan);
                case DbFilterExpression filter:
                    return "SELECT * FROM " + From(filter.Input) + " WHERE " + Scalar(filter.Predicate);
                case DbProjectExpression project:
                    return "SELECT " + Columns(project.Projection) + " FROM " + From(project.Input);
                case DbLimitExpression limit:
                    return "SELECT * FROM (" + Relational(limit.Argument) + ") AS \"limited\" LIMIT " + Scalar(limit.Limit);
                default:
                    throw new NotSupportedException(expression.ExpressionKind.ToString());
            }
        }

        private string Scalar(DbExpression expression)
        {
            switch (expression)
            {
                case DbVariableReferenceExpression variable:
                    return PostgreSqlProviderServices.QuoteIdentifier(variable.VariableName);
                case DbPropertyExpression property:
                    return Scalar(property.Instance) + "." + PostgreSqlProviderServices.QuoteIdentifier(property.Property.Name);
                case DbParameterReferenceExpression parameter:
                    return "@" + parameter.ParameterName;
                case DbConstantExpression constant:
                    var name = "c" + _command.Parameters.Count;
                    _command.Parameters.Add(new NpgsqlParameter { ParameterName = name, DbType = DbTypeOf(constant.ResultType), Value = constant.Value });
                    return "@" + name;
                case DbNullExpression _:
                    return "NULL";
                // Equality is the only comparison or boolean operator handled; less-than, And, Or,
                // Not and similar expressions throw NotSupportedException.
                case DbComparisonExpression comparison when comparison.ExpressionKind == DbExpressionKind.Equals:
                    return "(" + Scalar(comparison.Left) + " = " + Scalar(comparison.Right) + ")";
                default:
                    throw new NotSupportedException(expression.ExpressionKind.ToString());
            }
        }
    }
}
