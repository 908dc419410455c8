/*
 * Makes sure the tables the service needs exist on an ODBC connection. Verify walks the fixed
 * table list in order, asks a driver-specific query whether each table exists, and builds and runs
 * a CREATE TABLE statement from the column list when it does not. Existing tables are not compared
 * with the column list, so a table with other columns is left as it is. Afterwards Verify reads
 * the stored version from DatabaseInformation and logs any failure instead of throwing it.
 */
using System;
using System.Data.Odbc;

namespace FaceRecognitionService
{
    class DatabaseSchema
    {
        class TableSchema
        {
            public class ColumnSchema
            {
                public ColumnSchema(string name, string type, uint size = 0)
                {
                    _name = name;
                    _type = type;
                    _size = size;
                }

                public string Name { get { return _name; } }
                public string Type { get { return _type; } }
                public uint Size { get { return _size; } }

                private string _name;
                private string _type;
                private uint _size;
            }

            public TableSchema(string name, ColumnSchema[] columnSchemas)
            {
                _name = name;
                _columnSchemas = columnSchemas;
            }

            public ColumnSchema[] ColumnSchemas { get { return _columnSchemas; } }
            public string Name { get { return _name; } }

            private string _name;
            private ColumnSchema[] _columnSchemas;
        }

        private string GenerateTableVerificationCommand(string driverName, string tableName)
        {
            // Only the SQLite ODBC driver file names get the sqlite_master query; every other
            // driver gets the INFORMATION_SCHEMA query. Table names are spliced into the SQL text
            // and come from _tableSchemas.
            if (driverName == "sqlite3odbc.dll" || driverName == "sqlite3odbc.so")
            {
                return
                    @"SELECT CASE WHEN EXISTS (SELECT name FROM sqlite_master WHERE type='table' AND name='" + tableName + @"') then 1 else 0 end;";
            }
            else
            {
                return "SELECT CASE WHEN EXISTS ((SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = " +
                       "'" + tableName + @"')) then 1 else 0 end";
            }
        }

        public void Verify(OdbcConnection odbcConnection, IExceptionLog exceptionLog)
        {
            foreach(TableSchema tableSchema in _tableSchemas)
            {
                using (OdbcCommand tableVerificationCommand = new OdbcCommand(GenerateTableVerificationCommand(odbcConnection.Driver, tableSchema.Name), odbcConnection))
                {
                    // Both queries yield 1 or 0, and any value other than 1 is treated as a
                    // missing table that must be created.
                    int tableExists = (int)tableVerificationCommand.ExecuteScalar();

                    if (tableExists != 1)
                    {
                        // For example, DatabaseInformation yields CREATE TABLE DatabaseInformation
                        // (Version INT); and the first RecognizedSubjects column becomes SubjectId
                        // CHAR(38), because a size of 0 adds no length.
                        string createTableCommandText = @"CREATE TABLE " + tableSchema.Name + @" (";
                        bool firstColumn = true;                        
                        foreach(TableSchema.ColumnSchema columnSchema in tableSchema.ColumnSchemas)
                        {
                            // The flag puts the comma separator before every column except the
                            // first.
                            if (!firstColumn)
                                createTableCommandText += @", ";                                  
                            if (columnSchema.Size != 0)
                                createTableCommandText += columnSchema.Name + @" " + columnSchema.Type + @"(" + columnSchema.Size + @")";
                            else
                                createTableCommandText += columnSchema.Name + @" " + columnSchema.Type;
                            firstColumn = false;                                                  
                        }                                                
                        createTableCommandText += @");";

                        using (OdbcCommand createTableCommand = new OdbcCommand(createTableCommandText, odbcConnection))
                        {
                            createTableCommand.ExecuteNonQuery();
                        }
                    }
					
					
                }                
            }
            
            using (OdbcCommand versionCommand = new OdbcCommand(@"SELECT Version FROM DatabaseInformation", odbcConnection))
            {
                int version = 0;
                // A failed read is logged and swallowed, so Verify still returns normally.
                try
                {
                    version = (int)versionCommand.ExecuteScalar();
                }
                catch (Exception exception)
                {
                    exceptionLog.LogException(exception);
                }
                                                    
            }
        }

        /// <summary>
        /// Tables are checked and created in this order. The CHAR(38) columns fit a braces-format
        /// guid string: 32 hex digits, 4 dashes and 2 braces.
        /// </summary>
        private TableSchema[] _tableSchemas = 
        {
            new TableSchema(@"RecognizedSubjects",
                new TableSchema.ColumnSchema[] 
                {
                    new TableSchema.ColumnSchema(@"SubjectId", "CHAR",         38),
                    new TableSchema.ColumnSchema(@"CameraId",  "CHAR",         38),
                    new TableSchema.ColumnSchema(@"CameraTitle","VARCHAR",     260),
                    new TableSchema.ColumnSchema(@"ExternalEventSourceId","CHAR", 38),
                    new TableSchema.ColumnSchema(@"RecognitionTime",    "DATETIME"   ),
                    new TableSchema.ColumnSchema(@"Template",     "BLOB"       ),
                    new TableSchema.ColumnSchema(@"ArchiveFileName",   "VARCHAR",     260),
					new TableSchema.ColumnSchema(@"TagId",   "CHAR", 38)
                }),
            new TableSchema(@"DatabaseInformation",
                new TableSchema.ColumnSchema[]
                {
                    new TableSchema.ColumnSchema(@"Version", "INT")
                }) 
        };
    }
}
