using System;

public partial class NETConsoleLogger
{
	// The process's console is already there on .NET: mark it open.
	protected void OpenConsole()
	{
		mfConsoleOpened = true;
	}
}
