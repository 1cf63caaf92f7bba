/*
 * Loads UI screen archetypes from data files and serves them by name through a lazily created
 * singleton. Init reads ScreensList.menu under the UI data folder, then for each entry builds an
 * object of the named type and fills it from UI/<Name>.menu; GetArchetype finds entries only after
 * Init has run.
 */
using System;
using System.Collections;
using System.IO;
using GameWork.Serialization;

namespace GameWork.UI
{
	public class UIScreenArchetypesManager
	{
		private Hashtable Archetypes = new Hashtable();
		protected static UIScreenArchetypesManager Singleton;
		public static UIScreenArchetypesManager GetManager()
		{
			if( Singleton == null )
			{
				Singleton = new UIScreenArchetypesManager();
			}

			return Singleton;
		}

		private UIScreenArchetypesManager()
		{
		}

		public void Init()
		{
			string uiPath = Path.Combine( FileHelpers.GetGameDataPath(), "UI" );
			string menuPath = Path.Combine( uiPath, "ScreensList.menu" );

			UIScreenArchetypeFileEntry[] archetypeList = null;

			Stream file = FileHelpers.OpenDataFile( menuPath, false );
			XmlSerializer s = new XmlSerializer( file, true );
			archetypeList = (UIScreenArchetypeFileEntry[])s.Serialize( archetypeList, true );

			s.PostLoad();
			s.Close();
			file.Dispose();

			foreach( UIScreenArchetypeFileEntry ScreenArchEntry in archetypeList )
			{
				Type archType = TypeHelpers.FindType( ScreenArchEntry.Type );
				if( null == archType )
				{
					// A name not found as given is retried with a "UI." prefix; if both fail,
					// CreateInstance receives null and throws.
					archType = TypeHelpers.FindType( "UI." + ScreenArchEntry.Type );
				}

				string archPath = Path.Combine( uiPath, ScreenArchEntry.Name + ".menu" );
				Stream archFile = FileHelpers.OpenDataFile( archPath, false );
				XmlSerializer archSer = new XmlSerializer( archFile, true );
				UIScreenArchetype archetype = (UIScreenArchetype)Activator.CreateInstance( archType );
				archetype = (UIScreenArchetype)archSer.Serialize( archetype, true );
				archSer.PostLoad();
				archSer.Close();
				archFile.Dispose();

				// A later entry with the same name replaces the earlier one.
				Archetypes[ScreenArchEntry.Name] = archetype;
			}
		}

		public UIScreenArchetype GetArchetype( string name )
		{
			// Unknown names return null, since the Hashtable indexer yields null for missing keys.
			return (UIScreenArchetype)Archetypes[name];
		}
	}
}
