using GameWork.Serialization;
using GameWork.Threading;

namespace GameWork
{
	/// <summary>
	/// Base class for reference counted assets that can be read from and written to disk.
	/// </summary>
	public abstract class GameAsset
	{
		/// <summary>
		/// Guarded by RefCountController, so increments and decrements from different threads do
		/// not interleave.
		/// </summary>
		private int RefCount;

		[Transactable]
		protected string FilePath = "$ip";

		[Transactable]
		public SerializableAssetInfo.EFileFormat FileFormat = SerializableAssetInfo.EFileFormat.Xml;

		private MultiReadSingleWriteController RefCountController = new MultiReadSingleWriteController(false);

		protected GameAsset()
		{
		}

		public string AssetPath
		{
			get { return FilePath; }
			set { FilePath = value; }
		}

		public abstract void ClearReferences();

		public void IncRefCount()
		{
			// The editor doesn't track references
			if (EngineGlobalSettings.bEditor)
				return;

			RefCountController.BeginWrite(this);
			try
			{
				RefCount++;

				// Register on the first reference, unless the asset has no path of its own
				if (RefCount == 1 && !"$ip".Equals(AssetPath))
				{
					AssetDatabase.RegisterAssetIfUnregistered(this);
				}
			}
			finally
			{
				RefCountController.FinishWrite(this);
			}
		}

		public void DecRefCount()
		{
			// The editor doesn't track references
			if (EngineGlobalSettings.bEditor)
				return;

			RefCountController.BeginWrite(this);
			try
			{
				RefCount--;

				// Unregister once the last reference is gone
				if (RefCount == 0 && !"$ip".Equals(AssetPath))
				{
					AssetDatabase.UnregisterAsset(this);
				}
			}
			finally
			{
				RefCountController.FinishWrite(this);
			}
		}
	}
}
