/*
 * Registers a sealed SQLite-backed IStorage implementation with the platform factory for PC
 * targets on any CPU architecture and for simulation, and copies the two SQLite assemblies to the
 * project output. The class adds no behaviour of its own: its constructor hands every argument
 * unchanged to SQLiteDatabaseCF.
 */
using Core.Api.DI.PlatformFactory;
using Core.Api.Platform;
using Core.Api.ProjectOutput;
using Neo.ApplicationFramework.Storage.Common;
using System.ComponentModel;

namespace Neo.ApplicationFramework.Storage.Providers.SQLiteDatabase
{
	// Get rid of general public access to this class in generated Cw token file(s).
	[EditorBrowsable(EditorBrowsableState.Never)]
	[PlatformFactoryAttribute(typeof(global::Neo.ApplicationFramework.Storage.Providers.SQLiteDatabase.SQLiteDatabase), typeof(IStorage))]
	[PlatformFactoryUsage(TargetPlatform.Pc, Core.Api.DI.PlatformFactory.CpuArchitecture.AllCpu)]
	[CopyToOutput("SQLite.Interop.dll", false)]
	[CopyToOutput("System.Data.SQLite.dll", true)]
	[PlatformFactorySimulationUsage]
	internal sealed class SQLiteDatabase : SQLiteDatabaseCF
	{
		/// <summary>
		/// Every argument, including a null rootDirectory, is passed straight to the base
		/// constructor, so any validation or defaulting happens there.
		/// </summary>
		public SQLiteDatabase(string name, bool backupAtStartup, int maxSize, bool checkMaxSize, string rootDirectory = null)
			: base(name, backupAtStartup, maxSize, checkMaxSize, rootDirectory)
		{
		}
	}
}
