using System;
using System.Collections;
using System.IO;
using GameWork.Serialization;

namespace GameWork.UI
{
	/// <summary>
	/// Named UI item descriptions that screens and groups list by name. They are loaded from
	/// Data/UI/ItemsList.menu, a sequence of GameWork-XML arrays, one for each concrete desc type
	/// (UITextButtonDesc[], UISpriteButtonDesc[], ...).
	/// </summary>
	public class UIItemsManager
	{
		private Hashtable ItemDescs = new Hashtable();
		protected static UIItemsManager Singleton;

		/// <summary>
		/// Lazy creation is not locked, so the first call must come from a single thread.
		/// </summary>
		public static UIItemsManager GetManager()
		{
			if( Singleton == null )
			{
				Singleton = new UIItemsManager();
			}

			return Singleton;
		}

		private UIItemsManager()
		{
		}

		public void Init()
		{
			string itemsPath = Path.Combine( Path.Combine( FileHelpers.GetGameDataPath(), "UI" ), "ItemsList.menu" );

			UIRenderableItemDesc[] descs = null;

			Stream file = FileHelpers.OpenDataFile( itemsPath, false );
			XmlSerializer s = new XmlSerializer( file, true );
			while( ( descs = (UIRenderableItemDesc[])s.Serialize( null, true ) ) != null )
			{
				foreach( UIRenderableItemDesc desc in descs )
				{
					// A later entry with the same name replaces the earlier one.
					ItemDescs[desc.Name] = desc;
				}
			}
			s.PostLoad();
			s.Close();
			file.Dispose();
		}

		/// <summary>
		/// Builds the named item for the screen; null when the name is unknown or the item is
		/// excluded on this platform.
		/// </summary>
		public UIRenderableItem CreateItem( string name, UIScreen owner )
		{
			UIRenderableItemDesc desc = (UIRenderableItemDesc)ItemDescs[name];
			if( desc == null )
			{
				Logger.Log( "UI item \"" + name + "\" not found" );
				return null;
			}
			if( !desc.ShouldCreate() )
			{
				return null;
			}
			return desc.CreateItem( owner );
		}
	}
}
