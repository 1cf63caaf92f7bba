namespace GameWork.Graphics
{
	/// <summary>
	/// An object that will be built on another thread
	/// Keeps a reference to the proxy object for easy scene access, and has a bDestroyed flag.
	/// </summary>
	public abstract class ThreadedRenderObject : RenderObject, GameWork.Threading.IThreadedControlObject
	{
		private RenderControlProxy Proxy;
		public string Name;
		protected int ID;


		/// <summary>
		/// The proxy must already hold its scene, because the base constructor reads it before
		/// Proxy is assigned.
		/// </summary>
		public ThreadedRenderObject( RenderControlProxy proxy )
			: base( proxy.GetScene() )
		{
			Proxy = proxy;
			ID = proxy.ID;

			bUIcoordinates = proxy.bUIcoordinates;
		}

		~ThreadedRenderObject()
		{
			// Destroy runs from the finalizer too, so overrides must cope with being called on the
			// finalizer thread.
			if( !bDestroyed ) { Destroy(); }
		}

		/// <summary>
		/// Performs any necessary cleanup before being deleted.
		/// </summary>
		public virtual void Destroy()
		{
			bDestroyed = true;
		}

		public bool bDestroyed { get; private set; }

		public int GetID() { return ID; }
		public Scene GetScene() { return Proxy.GetScene(); }
		public override string GetName()
		{
			// Names of four characters or fewer are treated as unset and fall back to the base
			// name.
			if( Name != null && Name.Length > 4 )
			{
				return Name;
			}
			else
			{
				return base.GetName();
			}
		}
	}
}
