/*
 * Generates T-SQL text for stored procedures that insert, update and delete rows of LINQ to SQL
 * mapped tables. Column metadata comes from the shared static DataContext dc, which must be
 * assigned before any call. GetColumns collects the mapped columns; the Build methods turn them
 * into parameter lists, statement bodies and primary-key WHERE clauses, and CreateProcHeader emits
 * the drop-and-create preamble. Each Build*SqlForProc also prints to the console a C# partial
 * method that calls the matching zsp procedure. Names like "dbo.Order" are bracketed per part,
 * while procedure names use only the part after the first dot.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Text;
using System.Data.Linq.Mapping;

namespace EDM.SPGenerator
{
    public class SqlBuilder
    {
        /// <summary>
        /// Every method reaches the mapping through this field; GetColumns dereferences it whenever
        /// rowType is not null.
        /// </summary>
        public static DataContext dc;
        
        public static Dictionary<string, MetaDataMember> GetColumns(Type rowType)
        {
            // Keyed by member name; a null rowType yields an empty dictionary rather than an
            // exception.
            Dictionary<string, MetaDataMember> dict = new Dictionary<string, MetaDataMember>(); 
            if (rowType!=null)
            { 
                foreach (MetaDataMember mdm in dc.Mapping.GetTable(rowType).RowType.DataMembers)
                {
                    // Skipping relationship members and non-persistent members leaves only real
                    // table columns, so no parameter or column is generated for a navigation
                    // property.
                    if (mdm.IsPersistent && !mdm.IsAssociation)
                        dict.Add(mdm.Name, mdm);
                }
            }
            return dict;
        }
        
        internal static string BuildParametersForProcWithType(MetaTable table)
        {
            return BuildParametersForProcWithType(table, false);
        }
        
        /// <summary>
        /// With onlyKeys only primary-key columns are listed. ParType keeps the first
        /// space-separated word of DbType, so Id "Int NOT NULL IDENTITY" and Name "NVarChar(50)"
        /// give "\r\n@Id Int,\r\n@Name NVarChar(50)\r\n".
        /// </summary>
        internal static string BuildParametersForProcWithType(MetaTable table, bool onlyKeys)
        {
            StringBuilder sql = new StringBuilder();           
            int i = 0;
            foreach (MetaDataMember mdm in GetColumns(table.RowType.Type).Values)
            {
                if (!onlyKeys || mdm.IsPrimaryKey)
                {
                    // The comma goes before every entry but the first, so the list never ends with
                    // a comma.
                    sql.Append(i++ == 0 ? "" : ",");                
                    sql.Append("\r\n");
                    sql.Append(string.Format("@{0} {1}", mdm.MappedName, ParType(mdm)));
                }
                
            }
            sql.Append("\r\n");
            return sql.ToString();
        }

        internal static object BuildInsertSqlForProc(MetaTable t)
        {
            StringBuilder sql = new StringBuilder();

            string tableName = t.TableName;
            List<MetaDataMember> fields = GetColumns(t.RowType.Type).Values.ToList();

            sql.Append("INSERT INTO " + EncodeTable(tableName));
            sql.Append("\r\n(");
            // Insert mode drops generated and identity columns, the same filter the VALUES loop
            // below applies, so the column and value lists stay the same length.
            sql.Append(BuildColumnList(fields, "insert", 0, false));
            sql.Append(")\r\nVALUES\r\n(\r\n\t");
            string obj = "";
            MetaDataMember mdmPk = null; 
            bool firstItem = true;
            for (int i = 0; i < fields.Count; i++)
            {
                var mdm = fields[i];
                // This condition must stay in step with BuildColumnList's insert mode or the
                // INSERT column and value counts differ.
                if (!mdm.IsDbGenerated && !mdm.DbType.ToUpper().Contains("IDENTITY"))
                {
                    if (!firstItem)
                    {
                        sql.Append(",\r\n\t");
                    }
                    else
                    {
                        firstItem = false;
                    }

                    sql.Append(ParTypeDB(mdm));
                    
                }
                // The identity column is remembered only to decide whether the procedure returns
                // the new key.
                if (mdm.DbType.ToUpper().Contains("IDENTITY"))
                {
                    mdmPk = mdm;
                } 
                if (obj!="")
                {
                    obj += ", ";
                }
                // The argument list covers every column, generated ones included, matching the
                // full parameter list from BuildParametersForProcWithType.
                obj += "obj."+ mdm.Name;

            }
            sql.Append("\r\n);\r\n");
            if (mdmPk != null)
            {
                // The identity becomes the procedure's return value, which the printed partial
                // method assigns to obj.Key.
                sql.Append("return cast(@@Identity as int) \r\n");
            }
            // Printed rather than returned: {0} is the table part after the dot, {1} the argument
            // list, {2} the optional key assignment, {3} the row type name.
            Console.WriteLine( String.Format(@"partial void Insert{3}({3} obj)
    {{
        {2}this.zsp{0}Insert({1});
    }}", EncodeTableInt(tableName), obj, (mdmPk != null) ? "obj.Key = " : "", t.RowType.Name));
            return sql.ToString();
        }

        internal static object BuildUpdateSqlForProc(MetaTable t)
        {
            StringBuilder sql = new StringBuilder();

            string tableName = t.TableName;
            List<MetaDataMember> fields = GetColumns(t.RowType.Type).Values.ToList();

            sql.Append("UPDATE " + EncodeTable(tableName) + "\r\n");
            sql.Append("SET\r\n\t");
            string obj = "";
            bool firstItem = true;
            foreach (var mdm in fields)
            {
                // Keys and generated columns are never assigned; keys appear only in the WHERE
                // clause added below.
                if (!mdm.IsDbGenerated && !mdm.IsPrimaryKey)
                {
                    if (!firstItem)
                    {
                        sql.Append(",\r\n\t");
                    }
                    else
                    {
                        firstItem = false;
                    }

                    sql.AppendFormat("[{0}]={1}", mdm.MappedName, ParTypeDB(mdm));
                }
                if (obj != "")
                {
                    obj += ", ";
                }
                obj += "obj."+ mdm.Name;
            }
            AddKeysCondition(sql, fields);
            sql.Append(";");
            Console.WriteLine( String.Format(@"partial void Update{2}({2} obj)
        {{       
            this.zsp{0}Update({1});
        }}", EncodeTableInt(tableName), obj, t.RowType.Name));
            return sql.ToString();
        }

        private static void AddKeysCondition(StringBuilder sql, List<MetaDataMember> fields)
        {
            sql.Append("\r\nWHERE\r\n\t");
            bool firstItem = true;
            foreach (var mdm in fields)
            {
                if (mdm.IsPrimaryKey)
                {
                    if (!firstItem)
                    {
                        sql.Append(" AND ");
                    }
                    else
                    {
                        firstItem = false;
                    }
                    sql.Append(string.Format("{0}=@{0}", mdm.MappedName));
                }
            }
        }

        internal static object BuildDeleteSqlForProc(MetaTable t)
        {
            StringBuilder sql = new StringBuilder();

            string tableName = t.TableName;
            List<MetaDataMember> fields = GetColumns(t.RowType.Type).Values.ToList();

            sql.Append("DELETE FROM " + EncodeTable(tableName) );
            AddKeysCondition(sql, fields);
            string obj = "";
            foreach (var mdm in fields)
            {
                if (mdm.IsPrimaryKey)
                {
                    // Only key members are passed, matching a parameter list built with onlyKeys.
                    obj += (obj != "" ? ", " : "") + "obj." + mdm.Name;
                }
            }
            Console.WriteLine(String.Format(@"partial void Delete{2}({2} obj)
        {{       
            this.zsp{0}Delete({1});
        }}
                ", EncodeTableInt(tableName), obj, t.RowType.Name));
            return sql.ToString();
        }
        
        /// <summary>
        /// Only the aliasPrefix value "insert" changes the output, by also dropping identity
        /// columns.
        /// </summary>
        protected static string BuildColumnList(List<MetaDataMember> fields, string aliasPrefix, int tableIndex, bool useAlias)
        {
            var sbColumns = new StringBuilder();
            bool forInsert = false;
            if (aliasPrefix == "insert")
            {
                forInsert = true;
                aliasPrefix = "t";
            }
            bool firstItem = true;
            foreach (var mdm in fields)
            {
                if (!mdm.IsDbGenerated)
                {
                    if (!(mdm.DbType.ToUpper().Contains("IDENTITY") && forInsert))
                    {
                        if (!firstItem)
                        {
                            sbColumns.Append(", ");
                        }
                        else
                        {
                            firstItem = false;
                        }

                        sbColumns.Append("[" + mdm.MappedName + "]");
                    }
                }
            }

            return sbColumns.ToString();
        }

        /// <summary>
        /// "dbo.Order" with "Insert" gives "dbo.[zspOrderInsert]", and "Order" gives
        /// "[zspOrderInsert]"; parts after the second are dropped.
        /// </summary>
        public static string EncodeSproc(string tableName, string operation)
        { 
            string[] tables = tableName.Split(new[] { "." }, StringSplitOptions.None);
            
            if (tables.Length != 1)
                return tables[0] + ".[zsp" + tables[1] + operation + "]";
            return "[zsp" + tableName + operation + "]";
        }
        public static string CreateProcHeader(string tableName, string operation)
        {
            // The sysobjects check uses the bare name without schema, so it matches a procedure of
            // that name in any schema.
            string name = "zsp" + EncodeTableInt(tableName) + operation;
            // GO ends the batch because CREATE PROCEDURE must start its own batch; the text ends
            // with an open parenthesis for the parameter list.
            return "\r\nIF EXISTS (SELECT * FROM sysobjects WHERE type = 'P' AND name = '" + name + "')\r\n\tBEGIN\r\n\t\tDROP  Procedure  " + EncodeSproc(tableName, operation) + "\r\n\tEND\r\nGO\r\n\r\n    CREATE Procedure " + EncodeSproc(tableName, operation) + "\r\n(\r\n";
        }
        public static string EncodeTable(string tableName)
        {
            // "dbo.Order" becomes "[dbo].[Order]".
            return "[" + tableName.Replace(".", "].[") + "]";
        }

        public static string EncodeTableInt(string tableName)
        {
            // "dbo.Order" gives "Order"; a name without a dot is returned unchanged.
            string[] tables = tableName.Split(new[] { "." }, StringSplitOptions.None);
            if (tables.Length != 1)
                return tables[1];
            return tableName;
        }

        public static bool ParTypeCasted(MetaDataMember mdm)
        {
            // A TinyInt column mapped to a C# bool is exposed as a bit parameter and converted
            // back inside the statement.
            if (mdm.DbType.Contains("TinyInt") && mdm.Type.Equals(typeof(bool))) return true;
            return false;
        }

        public static string ParType(MetaDataMember mdm)
        {
            return ParTypeCasted(mdm) ? "bit" : mdm.DbType.Split(' ')[0];
        }

        private static string ParTypeDB(MetaDataMember mdm)
        {
            string format = ParTypeCasted(mdm) ? "cast({0} as {1})" : "{0}";
            // For Active "TinyInt NOT NULL" mapped to bool this yields "cast(@Active as TinyInt)";
            // other columns yield plain "@Name".
            return string.Format(format, "@" + mdm.MappedName, mdm.DbType.Split(' ')[0]);
        }
    }
}
