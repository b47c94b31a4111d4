/*
 * Answers named requests by reading whole tables from a Microsoft Access database through OLE DB
 * and turning them into text. formatRequest passes the request to retrieveRequest, which maps it
 * to one table and a list of column types. getQuery then runs SELECT * on a new connection and
 * writes a type header line, followed by one comma-separated line per record, into the caller's
 * answer list. formatRequest joins those lines with ';' behind a kind prefix. Columns are read by
 * position, so each type list must follow the table's column order, and no connection is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;


namespace Jalsavex.BraronexLib
{
    public class SafMSAccessQuery
    {
        /// <summary>
        /// Tells getQuery how to read each column by its position. Only SafInt32 and SafString are
        /// actually read; any other value, SafInt64 included, leaves an empty field in the row and
        /// appears as DONOTUSE in the header.
        /// </summary>
        public enum SafDbType
        {
            SafInt32 = 0,
            SafString = 1,
            SafDoNotUse = 2,
            SafInt64 = 3
        };
        /// <summary>
        /// Only stores the file path; nothing is opened until getQuery runs, so a bad path first
        /// shows up there.
        /// </summary>
        public SafMSAccessQuery(string db)
        {
            d_db = db;
        }

        /// <summary>
        /// Runs query on a fresh connection and appends to answer a header line plus one line per
        /// record, reading each field by its position in rowdef. Returns false if the connection
        /// object can't be built or if reading fails part way; answer then keeps the header and the
        /// rows read so far. Errors from Open reach the caller as exceptions, and errors from
        /// ExecuteReader are rethrown after the connection is closed. rowdef is only read, never
        /// changed.
        /// </summary>
        public bool getQuery(string query, ref List<SafDbType> rowdef, ref List<string> answer)
        {
            string connectionString = null;
            System.Diagnostics.Debugger.Log(5, "SAF", "SafMSAccessQuery::getQuery - " + query);
            Console.WriteLine("SafMSAccessQuery::getQuery - " + query);
            OleDbDataReader reader;
            OleDbConnection myConnection;
            Console.WriteLine("Microsoft Access Database Query : " + query);
            // The path is wrapped in single quotes inside Data Source, so a path with spaces stays
            // one value.
            connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source='" + d_db + "';Persist Security Info=False";
            Logger.Log(LogLevel.Info, "Connection: \n{0}" + connectionString);

            System.Diagnostics.Debugger.Log(5, "SAF", "connection string=" + connectionString);
            Console.WriteLine(" - Connection string=" + connectionString);
            myConnection = null;
            try
            {
                // The constructor parses the connection string but does not connect yet; a
                // malformed string throws here and the method returns false.
                myConnection = new OleDbConnection(connectionString);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: Failed to create a database connection. \n{0}", e.Message);
                System.Diagnostics.Debugger.Log(5, "SAF", "Error: Failed to create a database connection. \n{0}" + e.Message);
                Logger.Log(LogLevel.Warning, "Error: Failed to create a database connection. \n{0}" + e.Message);
                return (false);
            }
            Console.WriteLine("MyConn.Open()");
            // Open is outside any try, so a missing file or a provider error propagates as an
            // exception rather than as a false return.
            myConnection.Open();
            Console.WriteLine("MyConn - state : " + myConnection.State);
            OleDbCommand myCommand = new OleDbCommand(query, myConnection);

            // If the command fails, the connection is closed before the exception is rethrown,
            // because the caller never sees myConnection and could not close it.
            try
            {
                reader = myCommand.ExecuteReader();
            }
            catch
            {
                myConnection.Close();
                throw;
            }
            String temprow;
            int j;
            // A mismatch is only logged, and reading carries on. If rowdef is longer than the
            // record, reading at an index of FieldCount or more throws, and the outer catch
            // returns false. If rowdef is shorter, the trailing columns are left out.
            if (reader.FieldCount != rowdef.Count)
            {
                Logger.Log(LogLevel.Warning, "BraronexTcpListner - Error: - driver fields " + rowdef.Count + " are different from database table fields " + reader.FieldCount.ToString());
                System.Diagnostics.Debugger.Log(5, "SAF", "SafMSAccess - driver fields are different from table fields");
                System.Diagnostics.Debugger.Log(5, "SAF", " - " + reader.FieldCount.ToString());
                System.Diagnostics.Debugger.Log(5, "SAF", " - " + rowdef.Count.ToString());
            }

            if (myConnection == null)
            {
                Logger.Log(LogLevel.Error, "BraronexTcpListner - Error: connection is null!");
                Console.WriteLine("SafMSAccess - connection is null - exiting!");
                return (false);
            }

            try
            {
                Console.WriteLine("Rowdef.count {0}", rowdef.Count);
                // Builds the header from rowdef alone: [SafInt32, SafString, SafDoNotUse] gives
                // "INT32,STRING,DONOTUSE:". The trailing ':' sets it apart from data rows, and it
                // is added even when the table has no records.
                temprow = "";
                for (int f = 0; f < rowdef.Count; f++)
                {
                    if (f > 0)
                    {
                        temprow += ",";
                    }
                    if (rowdef[f] == SafDbType.SafInt32)
                    {
                        temprow += "INT32";
                    }
                    else if (rowdef[f] == SafDbType.SafString)
                    {
                        temprow += "STRING";
                    }
                    else
                    {
                        temprow += "DONOTUSE";
                    }
                }
                temprow += ":";
                answer.Add(temprow);
                Console.WriteLine("Number of records to read " + rowdef.Count);
                Logger.Log(LogLevel.Info, "Number of records to read " + rowdef.Count);
                // Each record adds one line after the header, in whatever order the provider
                // returns them, since the queries have no ORDER BY.
                while (reader.Read())
                {
                    Console.WriteLine("Reading>>");
                    temprow = "";
                    // Every entry in rowdef yields one field, with a comma after all but the last,
                    // so each row has as many fields as the header even when a value is skipped.
                    for (j = 0; j < rowdef.Count; j++)
                    {
                        if (rowdef[j] == SafDbType.SafInt32)
                        {
                            // GetInt32 throws InvalidCastException on a NULL (DBNull) value or a
                            // non-integer column; the field is then left empty and the row
                            // continues. Example: with [SafInt32, SafString, SafInt32] and the
                            // record 7, "Front", NULL, the line becomes "7,Front,".
                            try
                            {
                                temprow = temprow + reader.GetInt32(j);
                            } catch (InvalidCastException e) // if you query a null row (often leftover config)..
                            {
                                Console.WriteLine("Invalid int32 cast caught...empty field at" + j + e.Message);
                                Logger.Log(LogLevel.Warning, "BraronexTcpListener - Invalid int32 cast caught...empty field at" + j + e.Message);
                            }
                        }
                        else if (rowdef[j] == SafDbType.SafString)
                        {
                            // Strings get the same handling: a NULL or non-text value leaves the
                            // field empty instead of aborting the row.
                            try
                            {
                                temprow += reader.GetString(j);
                            }
                            catch (InvalidCastException e) // if you query a null row (often leftover config)..
                            {
                                Console.WriteLine("Invalid string cast caught...empty field" + j + e.Message);
                                Logger.Log(LogLevel.Warning, "BraronexTcpListener - Invalid string cast caught...empty field" + j + e.Message);
                            }
                        }
                        // Columns of any other type add no text but still get their separator
                        // here, which keeps later fields at the same positions as in the header.
                        if (j < (rowdef.Count - 1))
                        {
                            temprow += ",";
                        }
                    }
                    answer.Add(temprow);
                }
            }
            catch
            {
                // Any other exception while reading, such as an index past the record's columns,
                // ends the whole query with false. answer.Count here includes the header line, so
                // one header and two rows logs 3.
                Logger.Log(LogLevel.Error, "BraronexTcpListener - " + answer.Count + " records found - there was a problem with the retrieval!");
                Console.WriteLine(answer.Count + " records found - there was a problem with the retrieval!");
                reader.Close();
                myConnection.Close();
                return (false);
            }

            // On the normal path, the reader is closed before its connection and the method
            // reports success.
            reader.Close();
            myConnection.Close();

            return (true);
        }


        /// <summary>
        /// Picks the table and its column layout from the request name, hands them to getQuery and
        /// returns its result. Each rowdef must list one type per column in the table's own order,
        /// because SELECT * results are read by position. An unknown name returns false without
        /// touching the database or answer.
        /// </summary>
        public bool retrieveRequest(string request, ref List<string> answer)
        {
            // A new list per call, so layouts from earlier requests never carry over.
            List<SafDbType> rowdef = new List<SafDbType>();
            Console.WriteLine("RetrieveRequest...");
            if (request == "braronex.req.doors")
            {
                rowdef.Add(SafDbType.SafInt32); // ID
                rowdef.Add(SafDbType.SafString); // Sync
                rowdef.Add(SafDbType.SafString); // Name
                rowdef.Add(SafDbType.SafInt32); // ID Controller
                rowdef.Add(SafDbType.SafInt32); // Reader physical
                rowdef.Add(SafDbType.SafInt32); // Device address
                rowdef.Add(SafDbType.SafInt32); // Status
                rowdef.Add(SafDbType.SafInt32); // Group
                return (getQuery("SELECT * FROM ssDoors", ref rowdef, ref answer));
            }
            else if (request == "braronex.req.readers")
            {
                rowdef.Add(SafDbType.SafInt32); // ID
                rowdef.Add(SafDbType.SafString); // Sync
                rowdef.Add(SafDbType.SafString); // Name
                rowdef.Add(SafDbType.SafInt32); // ID controller
                rowdef.Add(SafDbType.SafInt32); // Settings
                rowdef.Add(SafDbType.SafInt32); // Status
                rowdef.Add(SafDbType.SafInt32); // Tagholder group
                rowdef.Add(SafDbType.SafInt32); // Tag group
                rowdef.Add(SafDbType.SafInt32); // Panic behavior
                return (getQuery("SELECT * FROM ssReaders", ref rowdef, ref answer));
            }
            else if (request == "braronex.req.controllers")
            {
                rowdef.Add(SafDbType.SafInt32); // ID
                rowdef.Add(SafDbType.SafString); // Sync
                rowdef.Add(SafDbType.SafString); // Name
                rowdef.Add(SafDbType.SafInt32); // Controller type
                rowdef.Add(SafDbType.SafInt32); // Syncintval ?
                rowdef.Add(SafDbType.SafInt32); // hashcode
                return (getQuery("SELECT * FROM ssController", ref rowdef, ref answer));
            }
            else if (request == "braronex.req.counters")
            {
                rowdef.Add(SafDbType.SafInt32); // ID
                rowdef.Add(SafDbType.SafString); // Sync
                rowdef.Add(SafDbType.SafString); // Name
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafInt32);
                return (getQuery("SELECT * FROM ssCounters", ref rowdef, ref answer));
            }
            else if (request == "braronex.req.tagholders")
            {
                rowdef.Add(SafDbType.SafInt32); // ID
                rowdef.Add(SafDbType.SafString); // Sync
                rowdef.Add(SafDbType.SafString); // Name
                rowdef.Add(SafDbType.SafString); // Validation
                rowdef.Add(SafDbType.SafString);
                rowdef.Add(SafDbType.SafString);
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafString);
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafString);
                return (getQuery("SELECT * FROM ssTagholders", ref rowdef, ref answer));
            }
            else if (request == "braronex.req.inputs")
            {
                rowdef.Add(SafDbType.SafInt32); // ID
                rowdef.Add(SafDbType.SafString); // Sync
                rowdef.Add(SafDbType.SafString); // Name
                rowdef.Add(SafDbType.SafInt32); // address
                // Columns marked SafDoNotUse are skipped when read but keep their slot, so later
                // columns such as group and Door keep their positions and the output row keeps an
                // empty field here.
                rowdef.Add(SafDbType.SafDoNotUse); // null
                rowdef.Add(SafDbType.SafDoNotUse); // null
                rowdef.Add(SafDbType.SafInt32); // group
                rowdef.Add(SafDbType.SafInt32); // Door
                rowdef.Add(SafDbType.SafString); // code
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafDoNotUse); // null

                return (getQuery("SELECT * FROM ssInputs", ref rowdef, ref answer));
            }
            else if (request == "braronex.req.outputs")
            {
                rowdef.Add(SafDbType.SafInt32); // ID
                rowdef.Add(SafDbType.SafString); // Sync
                rowdef.Add(SafDbType.SafString); // Name
                rowdef.Add(SafDbType.SafInt32); // address
                rowdef.Add(SafDbType.SafDoNotUse);
                rowdef.Add(SafDbType.SafDoNotUse);
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafInt32); // Door
                rowdef.Add(SafDbType.SafInt32); // Controller
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafString);
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafDoNotUse);
                return (getQuery("SELECT * FROM ssOutputs", ref rowdef, ref answer));
            }
            else if (request == "braronex.req.zones")
            {
                rowdef.Add(SafDbType.SafInt32); // ID
                rowdef.Add(SafDbType.SafString); // Sync
                rowdef.Add(SafDbType.SafString); // Name
                rowdef.Add(SafDbType.SafInt32); // address
                rowdef.Add(SafDbType.SafInt32); // master reader
                rowdef.Add(SafDbType.SafDoNotUse);
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafDoNotUse);
                Console.WriteLine("Zone table definition will have number of columnts " + rowdef.Count);
                System.Diagnostics.Debugger.Log(5, "SAF", "Zone table will have columns : " + rowdef.Count);
                return (getQuery("SELECT * FROM ssZones", ref rowdef, ref answer));
            }
            else if (request == "braronex.req.departments")
            {
                rowdef.Add(SafDbType.SafInt32); // ID
                rowdef.Add(SafDbType.SafInt32); // Sync
                rowdef.Add(SafDbType.SafString); // Name
                rowdef.Add(SafDbType.SafString);
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafDoNotUse);
                return (getQuery("SELECT * FROM ssDepartments", ref rowdef, ref answer));
            }
            else if (request == "braronex.req.companies")
            {
                rowdef.Add(SafDbType.SafInt32); // ID
                rowdef.Add(SafDbType.SafString); // Name
                rowdef.Add(SafDbType.SafString);
                rowdef.Add(SafDbType.SafString);
                rowdef.Add(SafDbType.SafString);
                rowdef.Add(SafDbType.SafString);
                rowdef.Add(SafDbType.SafString);
                rowdef.Add(SafDbType.SafInt32);
                return (getQuery("SELECT * FROM ssCompanies", ref rowdef, ref answer));
            }
            else if (request == "braronex.req.tags")
            {
                // The first column of this table is read as text, while the other tables read
                // their first column as an integer.
                rowdef.Add(SafDbType.SafString); // ID
                rowdef.Add(SafDbType.SafString); // Sync
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafInt32);
                rowdef.Add(SafDbType.SafDoNotUse);
                rowdef.Add(SafDbType.SafString);
                return (getQuery("SELECT * FROM ssTagHolderTags", ref rowdef, ref answer));
            }
            else
            {
                return (false);
            }


        }

        /// <summary>
        /// Builds the reply text for a request. It starts with a "braronex.&lt;kind&gt;:" prefix,
        /// then each line from retrieveRequest followed by ';'. The first line is the type header,
        /// so doors gives "braronex.doors:INT32,...,INT32:;1,...;2,...;". buf is only assigned when
        /// this returns true.
        /// </summary>
        public bool formatRequest(string request, ref string buf)
        {
            System.Diagnostics.Debugger.Log(5, "SAF", "SafMSAccessQuery - formatting request " + request);
            Console.WriteLine("SafMSAccessQuery - formatting request " + request);

            // On success getQuery always puts its header line first, so answer is never empty when
            // the check below passes.
            List<string> answer = new List<string>();
            // On failure buf is left untouched. An exception from Open or ExecuteReader is not
            // caught here and reaches the caller.
            if (!retrieveRequest(request, ref answer))
            {
                System.Diagnostics.Debugger.Log(5, "SAF", "retrieve request failed for " + request);
                Console.WriteLine("retrieve request failed for " + request);
                return (false);
            }
            // Only requests listed below produce a reply.
            if (request == "braronex.req.doors")
            {
                buf = "braronex.doors:";
                // Example: header "INT32,STRING:" and one row "1,Main" give
                // "braronex.doors:INT32,STRING:;1,Main;".
                foreach (var row in answer)
                {
                    Console.WriteLine("Door : " + row);
                    buf = buf + row; // Add record..
                    // Every record, including the last one, ends with ';', so an empty table gives
                    // "braronex.doors:<header>:;".
                    buf = buf + ";";
                }
                return (true);
            }
            else if (request == "braronex.req.readers")
            {
                // This and the remaining branches follow the doors pattern and differ only in the
                // prefix and the console label.
                buf = "braronex.readers:";
                foreach (var row in answer)
                {
                    Console.WriteLine("Reader : " + row);
                    buf = buf + row; // Add record..
                    buf = buf + ";";
                }
                return (true);
            }
            else if (request == "braronex.req.tagholders")
            {
                buf = "braronex.tagholders:";
                foreach (var row in answer)
                {
                    Console.WriteLine("Tagholder : " + row);
                    buf = buf + row; // Add record..
                    buf = buf + ";";
                }
                return (true);
            }
            else if (request == "braronex.req.controllers")
            {
                buf = "braronex.controllers:";
                foreach (var row in answer)
                {
                    Console.WriteLine("Controller : " + row);
                    buf = buf + row; // Add record..
                    buf = buf + ";";
                }
                return (true);
            }
            else if (request == "braronex.req.counters")
            {
                buf = "braronex.counters:";
                foreach (var row in answer)
                {
                    Console.WriteLine("Counter : " + row);
                    buf = buf + row; // Add record..
                    buf = buf + ";";
                }
                return (true);
            }
            else if (request == "braronex.req.inputs")
            {
                buf = "braronex.inputs:";
                foreach (var row in answer)
                {
                    Console.WriteLine("Input : " + row);
                    buf = buf + row; // Add record..
                    buf = buf + ";";
                }
                return (true);
            }
            else if (request == "braronex.req.outputs")
            {
                buf = "braronex.outputs:";
                foreach (var row in answer)
                {
                    Console.WriteLine("Output : " + row);
                    buf = buf + row; // Add record..
                    buf = buf + ";";
                }
                return (true);
            }
            else if (request == "braronex.req.zones")
            {
                buf = "braronex.zones:";
                foreach (var row in answer)
                {
                    Console.WriteLine("Zone : " + row);
                    buf = buf + row; // Add record..
                    buf = buf + ";";
                }
                return (true);
            }
            else if (request == "braronex.req.companies")
            {
                Console.WriteLine("request found as [companies]");
                buf = "braronex.companies:";
                foreach (var row in answer)
                {
                    Console.WriteLine("Company : " + row);
                    buf = buf + row; // Add record..
                    buf = buf + ";";
                }
                Console.WriteLine("About to exit formatQuery...");
                return (true);
            }
            else if (request == "braronex.req.departments")
            {
                buf = "braronex.departments:";
                foreach (var row in answer)
                {
                    Console.WriteLine("Department : " + row);
                    buf = buf + row; // Add record..
                    buf = buf + ";";
                }
                return (true);
            }
            else if (request == "braronex.req.tags")
            {
                buf = "braronex.tags:";
                foreach (var row in answer)
                {
                    Console.WriteLine("Tag : " + row);
                    buf = buf + row; // Add record..
                    buf = buf + ";";
                }
                return (true);
            }
            else
            {
                // retrieveRequest accepts the same eleven names as the branches above and returns
                // false for any other, so an unknown name already returns at the earlier check.
                Console.WriteLine("Unknown request - not handled! " + request);
                return (false);

            }


        }

        /// <summary>
        /// Path of the Access file, set only by the constructor and placed into every connection
        /// string that getQuery builds.
        /// </summary>
        private string d_db;
    }
}
