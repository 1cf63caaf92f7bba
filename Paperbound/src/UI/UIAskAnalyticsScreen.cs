/*
 * Two UI callbacks for the analytics consent screen. One loads the saved analytics choices into
 * two on/off selectors; the other writes the selectors back, marks that permission was asked,
 * saves, and closes the screen. StaticInit registers both so they can be invoked.
 */
using GameWork.Callbacks;
using GameWork.UI;
using Microsoft.Xna.Framework;

namespace Inversion2D.UI {
	public class UIAskAnalyticsScreen : UIScreen {
		public UIAskAnalyticsScreen( UIScreenArchetype arch, UserInterface owner )
			: base( arch, owner ) {
		}

		public static void StaticInit() {
			CallbackManager.GetManager().RegisterUICallback( "UI", PopulateAnalyticsOptionsMenu );
			CallbackManager.GetManager().RegisterUICallback( "UI", SaveAnalyticsOptions );
		}

		public static void PopulateAnalyticsOptionsMenu( UIScreen screen, PlayerIndex player ) {
			// Get the analytics controls buttons
			UIEnumSelectorButton allowAnalyticsBtn = (UIEnumSelectorButton)screen.GetItem( "AllowAnalytics" );
			UIEnumSelectorButton recordGameplayBtn = (UIEnumSelectorButton)screen.GetItem( "RecordPlaythroughs" );
			// The stored choice is read from disk as GameAnalytics.Init reads it (defaults first),
			// since Init runs only once the analytics thread starts.
			BradaNo.GameAnalytics.PersistentDataFields data = new BradaNo.GameAnalytics.PersistentDataFields();
			data.Init();
			BradaNo.GameAnalytics.SetUserPersistentData( data );
			BradaNo.GameAnalytics.SerializePersistentDataFile( false );
			data = BradaNo.GameAnalytics.GetUserPersistentData();

			// The selectors use 1 for on and 0 for off, and SaveAnalyticsOptions reads them back
			// with the same mapping.
			allowAnalyticsBtn.SetValue( data.bAllowMetricsTracking ? 1 : 0 );
			recordGameplayBtn.SetValue( data.bRecordGameplay ? 1 : 0 );
		}

		public static void SaveAnalyticsOptions( UIScreen screen, PlayerIndex player ) {
			// Get the analytics controls buttons
			UIEnumSelectorButton allowAnalyticsBtn = (UIEnumSelectorButton)screen.GetItem( "AllowAnalytics" );
			UIEnumSelectorButton recordGameplayBtn = (UIEnumSelectorButton)screen.GetItem( "RecordPlaythroughs" );
			BradaNo.GameAnalytics.PersistentDataFields data = BradaNo.GameAnalytics.GetUserPersistentData();
			data.bAllowMetricsTracking = allowAnalyticsBtn.GetValue() == 1;
			data.bRecordGameplay = recordGameplayBtn.GetValue() == 1;
			// This flag is set whatever the player chose.
			data.bAskedPermission = true;
			BradaNo.GameAnalytics.SetUserPersistentData( data );
			// Unlike the read in PopulateAnalyticsOptionsMenu, this call passes true after the
			// fields are updated.
			BradaNo.GameAnalytics.SerializePersistentDataFile( true );
			screen.Owner.PopScreen();
		}
	}
}
