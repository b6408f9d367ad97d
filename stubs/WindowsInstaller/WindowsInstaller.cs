// Stand-in for the Windows Installer automation interop assembly (Interop.WindowsInstaller.dll),
// which does not exist on Linux. It declares only the members the library calls, as IUnknown-based
// COM interfaces; WindowsInstaller.c implements them over libmsi.
using System;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
	public enum MsiOpenDatabaseMode
	{
		msiOpenDatabaseModeReadOnly = 0
	}

	[ComImport, Guid("000C1090-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface Installer
	{
		Database OpenDatabase([MarshalAs(UnmanagedType.LPStr)] string DatabasePath, MsiOpenDatabaseMode OpenMode);
		Record CreateRecord(int Count);
	}

	[ComImport, Guid("000C109D-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface Database
	{
		View OpenView([MarshalAs(UnmanagedType.LPStr)] string Sql);
	}

	[ComImport, Guid("000C109C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface View
	{
		void Execute(Record Params);
		Record Fetch();
		void Close();
	}

	[ComImport, Guid("000C1093-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface Record
	{
		[return: MarshalAs(UnmanagedType.LPStr)]
		string get_StringData(int Field);
		void set_StringData(int Field, [MarshalAs(UnmanagedType.LPStr)] string Value);
		int get_IntegerData(int Field);
	}
}
