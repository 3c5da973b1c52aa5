/*
 * Exposes SQLite database storage through IStorageProvider, with each explicit interface member
 * forwarding to a private static helper or to the protected virtual size method. Settings come
 * from CreateStorageProviderSettings as a default SQLiteDatabaseSettings object and return to
 * CreateStorage, which reads them to construct SQLiteDatabase. The provider keeps no state, so
 * these calls may come in any order.
 */
using System.Diagnostics;
using Core.Api.DI.PlatformFactory;
using Core.Api.ProjectOutput;
using Core.Api.Platform;
using Neo.ApplicationFramework.Storage.Common;
using Neo.ApplicationFramework.Storage.Providers.SQLiteDatabase.Settings;
using Neo.ApplicationFramework.Storage.Settings;

namespace Neo.ApplicationFramework.Storage.Providers.SQLiteDatabase
{
	[PlatformFactory(typeof(SQLiteDatabaseProvider), typeof(ISQLiteStorageProvider))]
	[PlatformFactoryUsage(TargetPlatform.Pc, CpuArchitecture.AllCpu)]
	[CopyToOutput("SQLiteDatabaseCF.dll", false)]
	[CopyToOutput("SQLiteDatabaseCommonCF.dll", false)]
	[PlatformFactorySimulationUsage]
	public class SQLiteDatabaseProvider : ISQLiteStorageProvider
	{
		#region Implementation

		private static bool IsSupportedByTarget(TargetPlatform platform)
		{
			// Only Pc and WinCe count as supported, and the platform version plays no part in the
			// decision.
			return platform == TargetPlatform.Pc || platform == TargetPlatform.WinCe;
		}

		private static IStorage CreateStorage(string storageName, IStorageProviderSettings settings)
		{
			// Wraps the generic settings so their values can be read as typed backup, size, check
			// and root-directory properties.
			var sqLiteDataBaseSettings = new SQLiteDatabaseSettings(settings);

			return new global::Neo.ApplicationFramework.Storage.Providers.SQLiteDatabase.SQLiteDatabase(
				storageName,
				sqLiteDataBaseSettings.BackupAtStartup,
				sqLiteDataBaseSettings.MaxSize,
				sqLiteDataBaseSettings.CheckMaxSize,
				sqLiteDataBaseSettings.RootDirectory);
		}

		/// <summary>
		/// Here is the space for customers to add their additional database file size
		/// depending on the amount of available disk space for the target.
		/// To enable the customization in the derived class, the method must be virtual.
		/// </summary>
		/// <returns>Maximum file size in bytes</returns>
		protected virtual long AdditionalDatabaseFileMaxSize(long diskSize)
		{
			// The default limit depends only on the disk size, passed to
			// SQLiteDatabaseConstantsCF.JournalSizeLimitForTarget.
			return SQLiteDatabaseConstantsCF.JournalSizeLimitForTarget(diskSize);
		}

		#endregion

		#region IStorageProvider Members

		string IStorageProvider.DisplayName
		{
			get { return "SQLite Database"; }
		}

		string IStorageProvider.FileExtension
		{
			get { return "db"; }
		}

		string[] IStorageProvider.ReferencedAssemblies
		{
			// A new array is built on each call, so a caller that changes it affects no other
			// caller.
			get { return new[] { "System.Data.SQLite.dll" }; }
		}

		[DebuggerStepThrough]
		long IStorageProvider.AdditionalDatabaseFileMaxSize(long diskSize)
		{
			// Routing through the virtual method means overrides in derived providers take effect
			// for interface callers.
			return this.AdditionalDatabaseFileMaxSize(diskSize);
		}

		[DebuggerStepThrough]
		bool IStorageProvider.IsSupportedByTarget(TargetPlatform platform, TargetPlatformVersion version)
		{
			return IsSupportedByTarget(platform);
		}

		[DebuggerStepThrough]
		IStorageProviderSettings IStorageProvider.CreateStorageProviderSettings(TargetPlatform platform, TargetPlatformVersion version)
		{
			// Platform and version are ignored, so every target starts from the same default
			// settings.
			return new SQLiteDatabaseSettings();
		}

		[DebuggerStepThrough]
		IStorage IStorageProvider.CreateStorage(string storageName, IStorageProviderSettings settings)
		{
			return CreateStorage(storageName, settings);
		}

		#endregion
	}
}
