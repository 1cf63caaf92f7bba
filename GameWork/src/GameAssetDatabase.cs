using System;
using System.Threading;
using System.Collections;
using GameWork.Serialization;
using GameWork.Types;

namespace GameWork
{
	public abstract class AssetReferenceBase
	{
		[Transactable]
		[ExternalReference]
		protected GameAsset _Reference;
		[Transactable]
		[DiskSerializable]
		protected string AssetPath = "$ip";
		public SerializableAssetInfo.EFileFormat FileFormat = SerializableAssetInfo.EFileFormat.Xml;

		protected AssetReferenceBase()
		{
			// do nothing.  Subclasses are expected to call SetAsset in their constructor to initialize this object.
		}

		public abstract Type GetAssetType();

		public GameAsset Reference
		{
			get
			{
				return _Reference;
			}

			set
			{
				// The new asset is counted before the old one is released, so assigning the same
				// asset again never drops its count to zero in between.
				if( value != null )
				{
					value.IncRefCount();
				}

				if( _Reference != null )
				{
					_Reference.DecRefCount();
				}

				_Reference = value;

				if( _Reference != null )
				{
					// The reference's file format overwrites whatever format the asset carried.
					_Reference.FileFormat = FileFormat;
				}

				if( _Reference != null )
				{
					// A non-empty path on the asset wins; otherwise the asset takes this
					// reference's stored path.
					if( _Reference.AssetPath != null && _Reference.AssetPath.Length > 0 )
					{
						AssetPath = _Reference.AssetPath;
					}
					else if( AssetPath != null )
					{
						_Reference.AssetPath = AssetPath;
					}
				}
			}
		}

		public string GetAssetPath()
		{
			return AssetPath;
		}

		public void SetAssetPath( string path )
		{
			AssetPath = path;
			if( _Reference != null )
			{
				_Reference.AssetPath = path;
			}
		}

		~AssetReferenceBase()
		{
			// Releases the asset's count when the reference is collected; this runs on the
			// finalizer thread. Not at process exit, where Mono also finalizes references still
			// held, and the assets go with the process.
			if( !Environment.HasShutdownStarted )
			{
				Reference = null;
			}
		}
	}

	public class AssetReference<AssetType> : AssetReferenceBase, Types.IDuplicatable
		where AssetType : GameAsset
	{
		[DiskSerializable]
		public AssetType Asset
		{
			get
			{
				return (AssetType)Reference;
			}

			set
			{
				Reference = value;
			}
		}

		public AssetReference()
			: base()
		{
		}

		public AssetReference( AssetType asset )
			: base()
		{
			Asset = asset;
		}

		// cast overload (automatically dereference on cast to avoid referencing the asset directly.
		public static implicit operator AssetType( AssetReference<AssetType> reference )
		{
			return reference.Asset;
		}

		public override Type GetAssetType()
		{
			return typeof( AssetType );
		}

		public object Duplicate()
		{
			// The copy points to the same asset and adds one to its reference count, rather than
			// copying the asset.
			AssetReference<AssetType> Dupe = new AssetReference<AssetType>( (AssetType)this );
			return Dupe;
		}
	}

	public class GameAssetArray<T> : GameAsset
		where T : GameAsset
	{
		// this member's attributes are being handled by AssetReferenceBase
		public AssetReference<T>[] Assets;

		public GameAssetArray( int count )
		{
			// Every slot starts as an empty reference so ClearReferences can walk them without
			// null checks.
			Assets = new AssetReference<T>[count];
			for( int i = 0; i < Assets.Length; i++ )
			{
				Assets[i] = new AssetReference<T>();
			}
		}

		public override void ClearReferences()
		{
			if( Assets == null )
			{
				return;
			}

			for( int i = 0; i < Assets.Length; i++ )
			{
				// Setting each slot to null decrements the count of the asset it held.
				Assets[i].Reference = null;
			}
		}
	}

	public class AssetDatabase
	{
		/// <summary>
		/// Keyed by asset path; every access goes through AcquireMutex and ReleaseMutex.
		/// </summary>
		private static Hashtable Assets = new Hashtable();
		private static Mutex AssetsMutex = new Mutex();

		public static GameAsset GetAsset( string path )
		{
			AcquireMutex();
			try
			{
				return GetAsset_Internal( path );
			}
			finally
			{
				ReleaseMutex();
			}
		}

		private static GameAsset GetAsset_Internal( string path )
		{
			if( !Assets.ContainsKey( path ) )
			{
				return null;
			}

			object asset = Assets[path];
			if( null == asset )
			{
				return null;
			}

			return (GameAsset)asset;
		}

		public static void RegisterAsset( GameAsset asset )
		{
			AcquireMutex();
			try
			{
				RegisterAsset_Internal( asset );
			}
			finally
			{
				ReleaseMutex();
			}
		}

		private static void RegisterAsset_Internal( GameAsset asset )
		{
			GameAsset existingAsset = GetAsset_Internal( asset.AssetPath );
			if( existingAsset != null )
			{
				// Duplicate paths are logged and ignored, leaving the first registered asset in
				// place.
				Logger.LogFailure( "Existing asset already exists for path " + asset.AssetPath, false );
				return;
			}

			Assets.Add( asset.AssetPath, asset );
		}

		/// <summary>
		/// Calls the internal version directly because taking the mutex again would throw in
		/// AcquireMutex.
		/// </summary>
		public static void RegisterAssetIfUnregistered( GameAsset asset )
		{
			AcquireMutex();
			try
			{
				GameAsset existingAsset = GetAsset_Internal( asset.AssetPath );
				if( existingAsset == null )
				{
					RegisterAsset_Internal( asset );
				}
			}
			finally
			{
				ReleaseMutex();
			}
		}

		public static void UnregisterAsset( GameAsset asset )
		{
			AcquireMutex();
			try
			{
				// Removing an unregistered path is a no-op, but ClearReferences still runs on the
				// asset.
				Assets.Remove( asset.AssetPath );
			}
			finally
			{
				ReleaseMutex();
			}
			// Cleared outside the mutex: releasing a child's last reference unregisters the
			// child, which takes the mutex again.
			asset.ClearReferences();
		}


		/// <summary>
		/// Counts holders of the mutex so a nested acquire on the same thread, which the Mutex
		/// itself would allow, is caught.
		/// </summary>
		private static int Reentrancy = 0;

		private static void AcquireMutex()
		{
			AssetsMutex.WaitOne();

			Reentrancy++;
			if( Reentrancy != 1 )
			{
				// Undo this nested acquire, so the outer holder still releases the mutex.
				Reentrancy--;
				AssetsMutex.ReleaseMutex();
				throw new Exception( "reentrant AssetDatabase mutex - acquire" );
			}
		}

		private static void ReleaseMutex()
		{
			if( Reentrancy != 1 )
			{
				throw new Exception( "reentrant AssetDatabase mutex - release" );
			}

			Reentrancy--;

			AssetsMutex.ReleaseMutex();
		}
	}
}
