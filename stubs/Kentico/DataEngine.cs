// Stands in for Kentico 11 (CMS.DataEngine, CMS.CustomTables): a plain stand-in of the host program whose data runs on SQLite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CMS.DataEngine;
using CMS.Helpers;
using Microsoft.Data.Sqlite;

namespace CMS.DataEngine
{
    /// <summary>
    /// The database connection; the host sets the connection string of its SQLite database.
    /// </summary>
    public static class ConnectionHelper
    {
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Runs a SQL text whose parameters are @p0, @p1, ...; INT columns come back as Int32, as they do from SQL Server.
        /// </summary>
        public static DataSet ExecuteQuery(string queryText, params object[] parameters)
        {
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = queryText;
                for (var i = 0; i < parameters.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
                }

                var table = new DataTable();
                using (var reader = command.ExecuteReader())
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i), reader.GetDataTypeName(i).ToUpperInvariant().Contains("INT") ? typeof(int) : typeof(object));
                    }
                    while (reader.Read())
                    {
                        var row = table.NewRow();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            row[i] = reader.IsDBNull(i) ? DBNull.Value : table.Columns[i].DataType == typeof(int) ? reader.GetInt32(i) : reader.GetValue(i);
                        }
                        table.Rows.Add(row);
                    }
                }

                var result = new DataSet();
                result.Tables.Add(table);
                return result;
            }
        }
    }

    /// <summary>
    /// Settings keys, per site or global (site 0), as the host saved them.
    /// </summary>
    public static class SettingsKeyInfoProvider
    {
        private static readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void SetValue(string keyName, int siteId, object value)
        {
            values[string.Format("{0};{1}", siteId, keyName)] = Convert.ToString(value);
        }

        public static string GetValue(string keyName, int siteId = 0)
        {
            string value;
            // A site key that was never set gives an empty string here. It does not fall back to
            // the global (site 0) value, as a Kentico site key that inherits it would.
            return values.TryGetValue(string.Format("{0};{1}", siteId, keyName), out value) ? value : string.Empty;
        }

        public static bool GetBoolValue(string keyName, int siteId)
        {
            bool value;
            return bool.TryParse(GetValue(keyName, siteId), out value) && value;
        }
    }

    public static class QueryOperator
    {
        public new const string Equals = "=";
    }

    public class QuerySourceTable
    {
        private readonly string text;

        public QuerySourceTable(string tableName, string alias)
        {
            text = string.Format("[{0}] AS {1}", tableName, alias);
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class QuerySource
    {
        private readonly QuerySourceTable table;

        public QuerySource(QuerySourceTable table)
        {
            this.table = table;
        }

        public override string ToString()
        {
            return table.ToString();
        }
    }

    /// <summary>
    /// A where condition: raw SQL text, or a column, an operator and a value.
    /// </summary>
    public class WhereCondition
    {
        private string text;

        public WhereCondition(string text)
        {
            this.text = text;
        }

        public WhereCondition(string columnName, string queryOperator, object value)
        {
            var literal = value is string ? string.Format("'{0}'", ((string)value).Replace("'", "''")) : Convert.ToString(value);
            text = string.Format("[{0}] {1} {2}", columnName, queryOperator, literal);
        }

        public WhereCondition And(WhereCondition condition)
        {
            text = string.IsNullOrEmpty(text) ? condition.text : string.Format("({0}) AND ({1})", text, condition.text);
            return this;
        }

        public WhereCondition WhereNotExists(DataQuery query)
        {
            return And(new WhereCondition(string.Format("NOT EXISTS ({0})", query)));
        }

        public override string ToString()
        {
            return text;
        }
    }

    /// <summary>
    /// One SELECT, run on the SQLite database by Execute.
    /// </summary>
    public class DataQuery
    {
        private QuerySource source;
        private WhereCondition where = new WhereCondition(string.Empty);
        private string columns = "*";
        private string orderBy;
        private int topN;

        public DataQuery From(QuerySource source)
        {
            this.source = source;
            return this;
        }

        public DataQuery Where(WhereCondition condition)
        {
            where = condition;
            return this;
        }

        public DataQuery And(WhereCondition condition)
        {
            where.And(condition);
            return this;
        }

        public DataQuery Columns(string columns)
        {
            this.columns = columns;
            return this;
        }

        public DataQuery OrderBy(string orderBy)
        {
            this.orderBy = orderBy;
            return this;
        }

        public DataQuery TopN(int topN)
        {
            this.topN = topN;
            return this;
        }

        public DataSet Execute()
        {
            return ConnectionHelper.ExecuteQuery(ToString());
        }

        public override string ToString()
        {
            var query = string.Format("SELECT {0} FROM {1}", columns, source);
            if (!string.IsNullOrEmpty(where.ToString()))
            {
                query += " WHERE " + where;
            }
            if (!string.IsNullOrEmpty(orderBy))
            {
                query += " ORDER BY " + orderBy;
            }
            if (topN > 0)
            {
                // This uses SQLite syntax: the row limit is a trailing LIMIT, where Kentico's SQL
                // Server queries use SELECT TOP.
                query += " LIMIT " + topN;
            }
            return query;
        }
    }

    /// <summary>
    /// The objects that a query gave.
    /// </summary>
    public class ObjectQuery<TObject> : List<TObject> where TObject : class
    {
        public TObject FirstObject
        {
            get
            {
                return Count > 0 ? this[0] : null;
            }
        }
    }
}

namespace CMS.CustomTables
{
    /// <summary>
    /// An item of a custom table: class customtable.X is table customtable_X.
    /// </summary>
    public class CustomTableItem
    {
        private readonly string tableName;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal CustomTableItem(string className, DataRow row)
        {
            // The table name is derived from the class name by swapping dots for underscores;
            // Kentico takes it from the class's stored definition instead.
            tableName = className.Replace('.', '_');
            if (row != null)
            {
                foreach (DataColumn column in row.Table.Columns)
                {
                    values[column.ColumnName] = row[column];
                }
            }
        }

        public static CustomTableItem New(string className)
        {
            return new CustomTableItem(className, null);
        }

        public void SetValue(string columnName, object value)
        {
            values[columnName] = value;
        }

        public object GetValue(string columnName)
        {
            object value;
            return values.TryGetValue(columnName, out value) && value != DBNull.Value ? value : null;
        }

        public string GetStringValue(string columnName, string defaultValue)
        {
            return ValidationHelper.GetString(GetValue(columnName), defaultValue);
        }

        public int GetIntegerValue(string columnName, int defaultValue)
        {
            var value = GetValue(columnName);
            return value == null ? defaultValue : Convert.ToInt32(value);
        }

        /// <summary>
        /// Inserts the item with its creation time; throws when the database refuses it.
        /// </summary>
        public void Insert()
        {
            SetValue("ItemCreatedWhen", DateTime.Now);
            var columns = values.Keys.ToList();
            ConnectionHelper.ExecuteQuery(string.Format("INSERT INTO [{0}] ([{1}]) VALUES ({2})", tableName, string.Join("], [", columns), string.Join(", ", columns.Select((column, i) => "@p" + i))), columns.Select(column => values[column]).ToArray());
        }
    }

    public static class CustomTableItemProvider
    {
        public static ObjectQuery<CustomTableItem> GetItems(string className, string where, string orderBy = null, int topN = 0)
        {
            var items = new ObjectQuery<CustomTableItem>();
            var query = new DataQuery().From(new QuerySource(new QuerySourceTable(className.Replace('.', '_'), "item"))).Where(new WhereCondition(where)).OrderBy(orderBy).TopN(topN);
            foreach (DataRow row in query.Execute().Tables[0].Rows)
            {
                items.Add(new CustomTableItem(className, row));
            }
            return items;
        }
    }
}
