/*
 * Moves a data source's query between mpQuery and an XML file with XmlSerializer. ReadQuery
 * replaces mpQuery from the file named by the native string, and WriteQueryFile stamps the
 * database name on mpQuery before writing it, replacing any file of that name. Both log exceptions
 * through mpDatabase and return false.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

public partial class GeoPointBaseAdapter
{
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool ReadQuery(sbyte* pszfilename)
	{
		try
		{
			using (FileStream file = new FileStream(new string(pszfilename), FileMode.Open))
				mpQuery = (GeoPointBaseQuery)new XmlSerializer(typeof(GeoPointBaseQuery)).Deserialize(file);
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}

		GC.KeepAlive(this);
		return(true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	protected bool WriteQueryFile(string sfilename, string sdatabasename)
	{
		try
		{
			// The name is set before the file opens, so mpQuery keeps the new name even when the
			// write fails.
			mpQuery.DatabaseName = sdatabasename;
			using (FileStream file = new FileStream(sfilename, FileMode.Create))
				new XmlSerializer(typeof(GeoPointBaseQuery)).Serialize(file, mpQuery);
		}
		catch (Exception e)
		{
			mpDatabase.ReportException(e);
			return(false);
		}

		GC.KeepAlive(this);
		return(true);
	}

	/*The row was changed in the database meanwhile: drop this row's edits (RejectChanges restores the values as fetched).*/
	protected void HandleConcurrencyException(DBConcurrencyException e)
	{
		if(e.Row != null)
			e.Row.RejectChanges();
		mpDatabase.LogMessageLine("Concurrency conflict: the row's changes were rejected.");
	}
}
