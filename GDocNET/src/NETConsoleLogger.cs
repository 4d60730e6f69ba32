/*
 * Writes log text to the console and, when enabled, appends it as UTF-8 to a fixed log file.
 * Nothing is written until SetFlags turns logging on. Both logging methods open the console first
 * if it is not yet marked open.
 */
using System;
using System.IO;
using System.Text;

public partial class NETConsoleLogger : IDisposable
{
	protected bool mfInUse,mfConsoleOpened,mfDumpToFile;

	public NETConsoleLogger()
	{}

	private void DataMember()
	{}

	public virtual bool LogMessage(string szMessage)
	{
		// Returns false with no output while logging is off, which is the default.
		if(!mfInUse)
			return false;
		if (!mfConsoleOpened)
			OpenConsole();
		Console.Write(szMessage);
		if(mfDumpToFile)
		{
			using FileStream file = new FileStream("c:\\GEODOCNET.LOG",FileMode.Append);
			// UTF8Encoding(true) would emit a byte-order mark, but GetBytes never includes one, so
			// the file receives plain UTF-8 bytes.
			byte[] buffer = new UTF8Encoding(true).GetBytes(szMessage);
			file.Write(buffer,0,buffer.Length);
			file.Close();
		}
		return true;
	}

	public virtual bool LogMessageLine(string szMessage)
	{
		if(!mfInUse)
			return false;
		if (!mfConsoleOpened)
			OpenConsole();
		Console.WriteLine(szMessage);
		if(mfDumpToFile)
		{
			using FileStream file = new FileStream("c:\\GEODOCNET.LOG",FileMode.Append);
			byte[] buffer = new UTF8Encoding(true).GetBytes(szMessage);
			file.Write(buffer,0,buffer.Length);
			buffer = new UTF8Encoding(true).GetBytes("\r\n");
			file.Write(buffer,0,buffer.Length);
			file.Close();
		}
		return true;
	}

	public void SetFlags(bool fuse,bool fdumptofile)
	{
		mfInUse = fuse;
		mfDumpToFile = fdumptofile;
		return ;
	}

	protected virtual void Dispose(bool disposing)
	{
	}

	public void Dispose()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}
}
