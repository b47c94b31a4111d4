/*
 * Reads a database connection string from the local machine registry, picks an ADO.NET provider
 * factory from its provider keyword, runs a fixed SELECT for a named request and turns the rows
 * into text. formatRequest calls retrieveRequest, which maps the request name to a column type
 * list and a table and passes both to getQuery. getQuery fills a list whose first entry is a
 * header of column types and whose later entries are comma-joined rows, and formatRequest joins
 * that list into one labelled string. Every getQuery call opens and closes its own connection, and
 * the class keeps no fields between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Win32;

namespace Jalsavex.BraronexLib
{
    public class SafQuery
    {
        /// <summary>
        /// Tells getQuery how to read each column by position. Only SafInt32 and SafString are
        /// read; SafDoNotUse and SafInt64 both print DONOTUSE in the header and give an empty field
        /// in every row.
        /// </summary>
        public enum SafDbType
        {
            SafInt32,
            SafString,
			SafDoNotUse,
			SafInt64
        }

        public SafQuery()
        {
        }

		/// <summary>
		/// rowdef lists the expected type of each result column in order, and answer is only
		/// appended to, so callers pass a fresh list. Example: rowdef [SafInt32, SafString] and a
		/// row (5, "Gate") give the entries "INT32,STRING:" and "5,Gate". Returns false when
		/// opening or reading fails, but an ExecuteReader failure is rethrown.
		/// </summary>
		public bool getQuery(string query, ref List<SafDbType> rowdef, ref List<string> answer)
		{
			// OpenSubKey with one argument opens the key read-only.
			RegistryKey rk;
			rk=Registry.LocalMachine.OpenSubKey("SOFTWARE\\Braronex Systems\\SACS\\Common\\Data");

			String rvalue = (String)rk.GetValue("ADO.MainDatabase");
			rk.Close();
			// Only the masked copy goes to the log and console; rvalue keeps the real password
			// because it is what connects.
			string maskedValue = maskConnectionString(rvalue);
            Logger.Log(LogLevel.Info, "Database connection string read from registry - '" + maskedValue + "'");
	
			 //we need to transform the provide name to the provider class

			Console.WriteLine("Original: " + maskedValue + "\n");
			// The builder parses the string so the provider keyword can be read here and, for
			// SqlClient, removed later. The provider keyword must be present, since the builder's
			// indexer throws for a missing key.
			System.Data.Common.DbConnectionStringBuilder sb = new DbConnectionStringBuilder();

			sb.ConnectionString = rvalue;

			Console.WriteLine("Provider= "+sb["provider"].ToString());

			// GetFactory takes an invariant name such as System.Data.OleDb and needs that provider
			// to be registered.
			DbProviderFactory fb = System.Data.Common.DbProviderFactories.GetFactory(getProviderClass(sb["provider"].ToString()));
            Console.WriteLine("DbProviderFactory created as " + fb.ToString());
            Logger.Log(LogLevel.Info, "DbProviderFactory created as " + fb.ToString());

            // Declare an connection and an adapter.
            DbConnection connDbConnection;
			// A failure here is only logged; the connection used for the query is created
			// separately below.
			try{
				connDbConnection = fb.CreateConnection();
			}
			catch(Exception ex){
				Console.WriteLine("Creation of connection failed! - "+ex.Message);
				Logger.Log(LogLevel.Error, "Creation of connection failed! - " + ex.Message);
			}

			DbConnection connDataConnection=fb.CreateConnection();
			// SqlClient takes no provider keyword, so it gets the string without it.
			if (fb is System.Data.SqlClient.SqlClientFactory) { sb.Remove("provider"); rvalue = sb.ConnectionString; }
			// For OleDb the full string, provider keyword included, is used, because an OleDb
			// connection needs its Provider.
			connDataConnection.ConnectionString=rvalue;
			Console.WriteLine(" Opening Database Connection with [" + maskedValue + "]");
			Logger.Log(LogLevel.Info, "Opening Database Connection with [" + maskedValue + "]");
			// An open failure is logged and reported as false, so no exception reaches the caller
			// from this step.
			try{
			 connDataConnection.Open();
			}
			catch(Exception ex){
				Console.WriteLine("Connection failed! - "+ex.Message);
				Logger.Log(LogLevel.Error, "Connection failed! - " + ex.Message);
				return false;
			}
			Console.WriteLine(" Data Connection - state : "+connDataConnection.State);
			DbCommand cmdDb = connDataConnection.CreateCommand();
			cmdDb.CommandText = query;
			DbDataReader reader;
			// Closing before rethrowing keeps the connection from staying open when the command
			// text fails.
			try{
				reader = cmdDb.ExecuteReader();
			}
			catch{
				connDataConnection.Close();
				throw;
			}

				// A count mismatch is only logged, and reading still uses rowdef.Count columns. If
				// rowdef is longer than the result, reading a missing index throws into the catch
				// below and the call returns false; if it is shorter, the extra columns are
				// ignored.
				if (reader.FieldCount != rowdef.Count) {
                    Logger.Log(LogLevel.Info, "BraronexTcpListner - Error: - driver fields " +
                    rowdef.Count + " are different from database table fields " +
                    reader.FieldCount.ToString());
					System.Diagnostics.Debugger.Log(5, "SAF", "SafSqlExpressAccess - driver fields are different from table fields");
					System.Diagnostics.Debugger.Log(5, "SAF", " - "+reader.FieldCount.ToString());
					System.Diagnostics.Debugger.Log(5, "SAF", " - " + rowdef.Count.ToString());
				}
			if (connDataConnection == null) {
                Logger.Log(LogLevel.Error, "BraronexTcpListner - Error: connection is null!");
				Console.WriteLine("SafSqlExpressAccess - connection is null - exiting!");
				return false;
			}

			Console.WriteLine("Rowdef.count {0}",rowdef.Count);
			//output row definition to answer as a string						
			string temprow = "";
			// Builds the header from rowdef, e.g. [SafInt32, SafString, SafDoNotUse] gives
			// "INT32,STRING,DONOTUSE:". The trailing colon separates it from the rows once
			// formatRequest adds its prefix.
			for (int i = 0; i < rowdef.Count; i++) {
				if (i > 0) {
					temprow += ",";
				}
				if (rowdef[i] == SafDbType.SafInt32) {
					temprow += "INT32";
				}
				else if (rowdef[i] == SafDbType.SafString) {
					temprow += "STRING";
				}
				else {
					temprow += "DONOTUSE";
				}
			}
			temprow += ":";
			answer.Add(temprow);
			
			//output results into answer
			try {
				Console.WriteLine("Number of records to read " + rowdef.Count);
                Logger.Log(LogLevel.Info, "Number of records to read " + rowdef.Count);

				// Fields are read by index in rowdef order. A field whose cast fails, or whose
				// type is neither SafInt32 nor SafString, adds nothing but keeps its comma, so
				// columns stay aligned, e.g. "7,,3".
				while (reader.Read()) {
					Console.WriteLine("Reading>>");
					temprow = "";
					for (int i = 0; i < rowdef.Count; i++) {
						//check datatype
						if (rowdef[i] == SafDbType.SafInt32){
							try {
								temprow +=reader.GetInt32(i);
							}
							catch(InvalidCastException ex) {
								Console.WriteLine("Invalid int32 cast caught...empty field at"+i+ex.Message) ;
							}
						}
						else if (rowdef[i] == SafDbType.SafString) {
							try {
								temprow +=reader.GetString(i);
							}
							catch (InvalidCastException ex) {
								Console.WriteLine("Invalid string cast caught...empty field"+i+ex.Message) ;
							}
						}
						// Commas go between fields only, never after the last.
						if (i < rowdef.Count - 1) {
							temprow += ",";
						}
					}
					answer.Add(temprow);
					
				}
			}
			catch {
                Logger.Log(LogLevel.Error, "Safquery - " + answer.Count + " records found - there was a problem with the retrieval!");
				Console.WriteLine(answer.Count + " records found - there was a problem with the retrieval!");
				reader.Close();
				connDataConnection.Close();
				return false;
			}
			reader.Close();
			connDataConnection.Close();
			return true ;
		}

		/// <summary>
		/// Each branch's rowdef must match its table's column order and count, because getQuery
		/// reads columns by position. An unknown request returns false without touching the
		/// database, and answer gets entries only from the matching query.
		/// </summary>
		public bool retrieveRequest(string request,ref List<string> answer){
			Console.WriteLine("RetrieveRequest...");
			List<SafDbType> rowdef = new List<SafDbType>();
			if(request == "braronex.req.doors"){
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
			    return getQuery("SELECT * FROM ssDoors", ref rowdef, ref answer);
			}
			else if(request == "braronex.req.readers"){
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
  			    return getQuery("SELECT * FROM ssReaders", ref rowdef, ref answer);
             	  
			}
			else if(request == "braronex.req.controllers"){
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;

				return getQuery("SELECT * FROM ssController", ref rowdef, ref answer);
			}
			else if(request == "braronex.req.counters"){
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				return getQuery("SELECT * FROM ssCounters", ref rowdef, ref answer);             

			}
			else if(request == "braronex.req.tagholders"){
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32);
				rowdef.Add(SafDbType.SafInt32);
				rowdef.Add(SafDbType.SafString);
   				return getQuery("SELECT * FROM ssTagholders", ref rowdef, ref answer);
			}
			else if(request == "braronex.req.inputs"){
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				// The two SafDoNotUse columns are not read, so they appear as empty fields between
				// the commas in every input row.
				rowdef.Add(SafDbType.SafDoNotUse) ;
				rowdef.Add(SafDbType.SafDoNotUse) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafDoNotUse) ;
				return getQuery("SELECT * FROM ssInputs", ref rowdef, ref answer);
			}
			else if(request == "braronex.req.outputs"){
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafDoNotUse) ;
				rowdef.Add(SafDbType.SafDoNotUse) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafDoNotUse) ;
				return getQuery("SELECT * FROM ssOutputs", ref rowdef, ref answer);
			}
			else if(request == "braronex.req.zones"){

				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafDoNotUse) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafDoNotUse) ;
				// Eight entries, so a zones row always has eight comma-separated fields.
				Console.WriteLine("Zone table definition will have number of columnts "+rowdef.Count);
				System.Diagnostics.Debugger.Log(5, "SAF", "Zone table will have columns : " + rowdef.Count);

				return getQuery("SELECT * FROM ssZones", ref rowdef, ref answer);
			}
			else if(request == "braronex.req.departments"){

				// Unlike the other tables, departments begin with two integer columns.
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafDoNotUse) ;
				return getQuery("SELECT * FROM ssDepartments", ref rowdef, ref answer);
			}
			else if(request == "braronex.req.companies"){

				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				return getQuery("SELECT * FROM ssCompanies", ref rowdef, ref answer);
			}
			else if(request == "braronex.req.tags"){

				// Tag rows begin with two string columns rather than an integer, so the header
				// starts "STRING,STRING".
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafString) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafInt32) ;
				rowdef.Add(SafDbType.SafDoNotUse) ;
				rowdef.Add(SafDbType.SafString) ;
				return getQuery("SELECT * FROM ssTagHolderTags", ref rowdef, ref answer);
			}
			else{
				return false;
			} 
		} 

		/// <summary>
		/// On success, buf is replaced with "braronex.&lt;name&gt;:" followed by every answer entry
		/// plus ";". The header comes first, e.g. "braronex.doors:INT32,...:1,Front,...;". A table
		/// with no rows still yields the prefix and header.
		/// </summary>
		public bool formatRequest(string request,ref string buf){
			// retrieveRequest runs first, so an unknown name or a failed query returns false and
			// leaves buf unchanged. An exception rethrown from getQuery passes through here.
			Console.WriteLine("SafQuery - formatting request "+request);
			List<string> answer=new List<string>();
			if(retrieveRequest(request,ref answer) == false){
                Logger.Log(LogLevel.Warning, "FormatRequest: failed to retrieve request - " + request);
				return false;
			}
			else {
				// Each branch differs only in its label, so a new request needs the same name
				// added both here and in retrieveRequest. Example: answer ["INT32,STRING:",
				// "1,Front"] gives "braronex.doors:INT32,STRING:;1,Front;".
				if(request=="braronex.req.doors") {
				      buf="braronex.doors:";
					  foreach(string row in answer) {
						Console.WriteLine("Door : "+row);
						buf += row;
						buf += ";";
						}
					return true;
				}
				else if(request=="braronex.req.readers"){
				     buf="braronex.readers:";
					  foreach(string row in answer){
						 Console.WriteLine("Reader : "+row);
						buf += row;
						buf += ";";
						}
					 return true;
					}
				    else if(request=="braronex.req.tagholders"){
					   buf="braronex.tagholders:";
					   foreach(string row in answer){
						 Console.WriteLine("Tagholder : "+row);
						buf += row;
						buf += ";";
					   }
				     return true;
				     }
				    else if(request=="braronex.req.controllers"){
					  buf="braronex.controllers:";
					  foreach(string row in answer){
						Console.WriteLine("Controller : "+row);
						buf += row;
						buf += ";";
					  }
				    return true ;
				   }
				    else if(request=="braronex.req.counters"){
					  buf="braronex.counters:";
					  foreach(string row in answer){
						Console.WriteLine("Counter : "+row);
						buf += row;
						buf += ";";
					  }
				    return true ;
				   }
				  else if(request=="braronex.req.inputs"){
					   buf="braronex.inputs:";
					   foreach(string row in answer){
						 Console.WriteLine("Input : "+row);
						buf += row;
						buf += ";";
					   }
				      return true;	
				  }
					else if(request=="braronex.req.outputs"){
						buf="braronex.outputs:";
						foreach(string row in answer){
						Console.WriteLine("Output : "+row);
						buf += row;
						buf += ";";
						}
						return true;
					}
					else if(request=="braronex.req.zones"){
						buf="braronex.zones:";
						foreach(string row in answer){
						Console.WriteLine("Zone : "+row);
						buf += row;
						buf += ";";
						}
						return true ;
					}
					else if(request=="braronex.req.companies"){
						 Console.WriteLine("request found as [companies]");
						buf="braronex.companies:";
						foreach(string row in answer){
						Console.WriteLine("Company : "+row);
						buf += row;
						buf += ";";
						}
						Console.WriteLine("About to exit formatQuery...");
						return true ;
					}
					else if(request=="braronex.req.departments"){
						buf="braronex.departments:";
						foreach(string row in answer){
						Console.WriteLine("Department : "+row);
						buf += row;
						buf += ";";
						}
						return true;
					}

					else if(request=="braronex.req.tags"){
						buf="braronex.tags:";
						foreach(string row in answer){
						Console.WriteLine("Tag : "+row);
						buf += row;
						buf += ";";
						}
						return true ;
					}
					else{
						Console.WriteLine("Unknown request - not handled! " + request);
                        Logger.Log(LogLevel.Warning, "Unknown request - not handled! " + request);
						return false;
					}
			} // else - answer parsed
		}

		
		/// <summary>
		/// Maps the OLE DB provider keyword to a DbProviderFactories invariant name using an exact,
		/// case-sensitive match. Only the two listed values map to System.Data.OleDb; any other
		/// value falls to SqlClient, and getQuery then strips the provider keyword.
		/// </summary>
		private string getProviderClass(string provider)
		{
            switch (provider)
            {
                case "SQLOLEDB.1":
                //odbc not required as provider class is subsumed in sql..
                case "Microsoft.Jet.OLEDB.4.0":
                    Logger.Log(LogLevel.Info, "Provider [" + provider + "] mapped to Provider.Class [System.Data.OleDb]");
                    return "System.Data.OleDb";

                default:
                    Logger.Log(LogLevel.Error, "Unhandled provider " + provider + " mapped to [System.Data.SqlClient]");
                    Console.WriteLine("Unhandled provider " + provider + " mapped to [System.Data.SqlClient]");
                    return "System.Data.SqlClient" ;
            }
		}

		/// <summary>
		/// Replaces password and pwd values with stars so the string can be logged. The builder
		/// matches keys without regard to case, so "Password" is masked too. A string the builder
		/// cannot parse gives a fixed placeholder instead of throwing.
		/// </summary>
		private static string maskConnectionString(string connectionString)
		{
			try {
				DbConnectionStringBuilder masked = new DbConnectionStringBuilder();
				masked.ConnectionString = connectionString;
				foreach (string key in new string[] { "password", "pwd" }) {
					if (masked.ContainsKey(key)) {
						masked[key] = "*****";
					}
				}
				return masked.ConnectionString;
			}
			catch (ArgumentException) {
				return "(unreadable connection string)";
			}
		}
    }
}
