/*
 * Runs a single level-editing session: it creates the graphics, content, font and game-loop
 * services, owns the main scene, the current Arena and the clipboards, and turns arena data into
 * editable wrappers that it later finds through UndoSystem by guid. Selection is split between the
 * general objects held here and the collision objects held by CollEd. Most selection, transform
 * and transaction calls go to CollEd first and then apply to the general objects. Changes are
 * recorded as Transactions on the UndoSystem. Context menus are built as plain strings and
 * dispatched back by matching that text. GetEditor builds the instance, and Init must run before
 * any arena, clipboard or content work.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Inversion2D;
using GameWork;
using GameWork.Streaming;
using GameWork.GameLoop;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Collision;
using Xna = Microsoft.Xna.Framework;
using Xwf = Microsoft.Xna.Framework.Graphics;
using GameWork.Types;

namespace Inversion2DEditor
{
    /// <summary>
    /// Implements IEditor as a lazily created singleton. SelectedGeneralObjects holds only objects
    /// whose editor, per UndoSystem.GetEditorForType, is this instance. Collision objects stay in
    /// CollEd.SelectedObjects, and queries such as GetSelectedObjects and IsSelected combine the
    /// two.
    /// </summary>
    public class Editor : IEditor
    {
        /// <summary>
        /// Init creates this many clipboards, and clipboard i is shown in BrowserForm's clipboard
        /// viewport control i. Raising the count therefore requires that many viewport controls to
        /// exist.
        /// </summary>
        public const int DefaultClipboardCount = 3;
        public readonly Xna.Color SelectedClipboardBackgroundColor = Xna.Color.DarkBlue;
        /// <summary>
        /// SetClipboardIndex gives this background to every clipboard viewport except the chosen
        /// one.
        /// </summary>
        public readonly Xna.Color UnselectedClipboardBackgroundColor = GraphicsDeviceControl.DefaultBackgroundColor_XNA;


        // Editor singleton
        public static Editor GetEditor() { if (null == TheEditor) { TheEditor = new Editor(); } return TheEditor; }

        /** Main functions */
        public void Init()
        {
            // Each resource manager is initialized only while its bInitialized flag is false, so a
            // repeated Init leaves the existing managers alone. The effect manager gets a
            // BasicEffect as its default, and the texture manager gets null.
            if (!GraphicsResourceManager<Xwf.Effect>.bInitialized)
            {
                GraphicsResourceManager<Xwf.Effect>.Initialize(GDS.GraphicsDevice, new Xwf.BasicEffect(GDS.GraphicsDevice));
            }

            if (!GraphicsResourceManager<Xwf.Texture2D>.bInitialized)
            {
                GraphicsResourceManager<Xwf.Texture2D>.Initialize(GDS.GraphicsDevice, null);
            }

            GameWork.Localization.LocalizationDatabase.Init();

            // The game code object is created here but initialized later, after content and fonts
            // are loaded, because EditorLoop.InitGameDependent needs it.
            EditorGameCode = new EditorGameCode();

            // Content is static and built from the first graphics device control's services and
            // the compiled content path. The streamer's loader below reuses its service provider
            // and root directory.
            Content = new Microsoft.Xna.Framework.Content.ContentManager(
                GraphicsDeviceControl.FirstServices, GameWork.FileHelpers.GetCompiledContentPath() );

            // The last argument lets the streamer use its own thread only when the editor loop
            // treats the content streaming task as multithreaded. The streamer must exist before
            // LoadGlobalContent, which queues loads on it.
            ContentStreamer.Init(GDS.GraphicsDevice,
                new EditorContentLoaderCreator(Content.ServiceProvider, Content.RootDirectory),
                EditorLoop.IsTaskMultithreaded( GameLoop.EAsyncTask.ContentStreamingTask ));
            LoadGlobalContent();

            // The default font is set only on first initialization, while the second font is
            // loaded on every call.
            if( !Fonts.IsInitialized() )
                Fonts.Init( Content, "Amaranth" );
            Fonts.LoadFont( "Paperbound" );

            // EditorGameCode.Init must run before InitGameDependent hands the game code to the
            // loop.
            EditorGameCode.Init(EditorLoop);
            EditorLoop.InitGameDependent(EditorGameCode);

            // MainScene must exist before any arena, because arenas are built on it and LoadArena
            // and CreateNewLevel attach new arenas to this same scene.
            MainScene = new Scene("Main Editor Scene");
            // A blank arena is made current at once, so the rest of the editor starts with a
            // non-null CurrentArena.
            Arena NewArena = new Inversion2D.Arena(-1, MainScene);
            SetCurrentArena(NewArena);


            // Each clipboard gets its own Scene, and that scene is handed to the clipboard
            // viewport control with the same index, so slot i and viewport i always describe the
            // same clipboard.
            ClipboardIndex = 0;
            Clipboards = new DynamicArray<Clipboard>(DefaultClipboardCount);
            for (int Idx = 0; Idx < DefaultClipboardCount; ++Idx)
            {
                Scene ClipboardScene = new Scene("Clipboard" + Idx + "Scene");
                Clipboards.Add(new WorldClipboard(ClipboardScene));
                BrowserForm.GetClipboardViewportControl(Idx).SetScene(ClipboardScene);
                SetClipboard(Idx, Clipboards[Idx]);
            }

            // Re-applying the current mode and target runs the setters' side effects. With the
            // default Geometry target, SetEditTarget hides every registered editable sprite.
            SetEditMode(GetEditMode());
            SetEditTarget(GetEditTarget());
        }

        /** Load any content we will use across all scenes */
        private static void LoadGlobalContent()
        {
            // These textures and effects are loaded once for all scenes through the streamer.
            // Squishy.fx is the effect name that SetSquishyMaterial and MakeBlockSquishy assign to
            // materials.
            ContentStreamer.LoadContent("DL_Logo.jpg", EContentType.Texture, 0);
            ContentStreamer.LoadContent("WidgetArrow", EContentType.Texture, 0);
            ContentStreamer.LoadContent("DefaultKey", EContentType.Texture, 0);
            ContentStreamer.LoadContent("Noise01", EContentType.Texture, 0);
            ContentStreamer.LoadContent("Editor/UI/Folder", EContentType.Texture, 0);
            ContentStreamer.LoadContent("Editor/ExitPoint", EContentType.Texture, 0);

            ContentStreamer.LoadContent("Widget.fx", EContentType.Effect, 0);
            ContentStreamer.LoadContent("Shapes.fx", EContentType.Effect, 0);
            ContentStreamer.LoadContent("InversionZone.fx", EContentType.Effect, 0);
            ContentStreamer.LoadContent("Squishy.fx", EContentType.Effect, 0);
        }

        /// <summary>
        /// ShutDown also calls DestroyClipboards. Because each slot is set to null after its
        /// clipboard is destroyed, a later pass from the finalizer does not destroy the same
        /// clipboard again.
        /// </summary>
        ~Editor()
        {
            DestroyClipboards();
        }

        public void Update()
        {
            // Runs one pass of the editor loop with zero game time, so timing advances only as
            // often as the caller invokes Update.
            EditorLoop.MainLoop(MiscMath.ZeroGameTime);
        }

        public void CloseSecondaryForms()
        {
            // The browser form is closed only while it still exists and has not been disposed.
            if (null != BrowserForm && !BrowserForm.IsDisposed)
            {
                BrowserForm.OnClose();
            }
        }

        /** Invoked right before the editor's destruction */
        public void ShutDown()
        {
            // The arena is torn down first, while CollEd, the viewport and the undo system are
            // still alive to look up and destroy its wrappers. Loop exit and the disk read thread
            // are shut down last.
            DestroyArena();
            CollEd.Destroy();
            ViewportForm.OnClose();
            DestroyClipboards();

            EditorLoop.OnExit(null, new System.EventArgs());
            DiskReadThread.ShutDown();
        }

        /** Returns the viewport camera's zoom factor */
        public float GetZoomFactor()
        {
            // Returns 1 when the scene has no camera control proxy. Otherwise the first proxy's
            // zoom is used. CurrentArena must not be null here.
            float ZoomFactor = 1f;
            Scene Scene = CurrentArena.GetScene();
            if (Scene.GetNumCameraControlProxies() > 0)
            {
                CameraControlProxy ControlProxy = Scene.GetCameraControlProxy(0);
                ZoomFactor = ControlProxy.Data.GetZoom();
            }

            return ZoomFactor;
        }

        /// <summary>
        /// Called after a new current arena is set. It resets the dirty flags of this editor and the
        /// collision editor and builds fresh property and layer wrappers bound to the new arena.
        /// </summary>
        public void OnNewLevel()
        {
            this.bDirty = false;
            if(null!=this.CollEd)
            {
                this.CollEd.bDirty = false;
            }

            // Fresh wrappers are needed because DestroyArena destroyed the previous ones and set
            // them to null.
            this.ArenaProperties = new EditableArenaProperties(CurrentArena);
            this.Layers = new EditableArenaLayers(CurrentArena);
        }

        /// <summary>
        /// Matches the exact runtime type, so subclasses do not count, unlike AnyObjectsAreOfType.
        /// If no general object matches, the answer comes from the collision editor's selection.
        /// </summary>
        public bool SelectionContainsAny(System.Type type)
        {
            foreach (EditableObject obj in SelectedGeneralObjects)
            {
                if (obj.GetType() == type)
                {
                    return true;
                }
            }

            return CollEd.SelectionContainsAny(type);
        }


        //////////////////////////////////////////////////////////////////////////
        /** Other functions */
        protected void PopulateSpawnPoints()
        {
            // A missing guid is created before wrapping because the rest of this class reaches
            // editable objects for arena data only through UndoSystem.GetObject with the data's
            // guid. The wrapper itself is not stored here.
            if (null == CurrentArena || null == CurrentArena.SpawnPoints)
                return;

            foreach (SpawnPoint SP in CurrentArena.SpawnPoints)
            {
                System.Guid ID = SP.GetGuid();
                if( ID.Equals( default(System.Guid) ) )
                    SP.CreateGuid();

                EditableSpawnPoint EP = new EditableSpawnPoint(CurrentArena, SP);
            }

            // AI spawn points go through the same guid check and get the AI-specific wrapper type.
            foreach(AISpawnPoint SP in CurrentArena.AISpawnPoints)
            {
                System.Guid ID = SP.GetGuid();
                if (ID.Equals(default(System.Guid)))
                    SP.CreateGuid();

                EditableAISpawnPoint EP = new EditableAISpawnPoint(CurrentArena, SP);
            }
        }

        /// <summary>
        /// Exit points get the same treatment as spawn points: a guid is created if the default one
        /// is present, and then an EditableExitPoint is built.
        /// </summary>
        protected void PopulateExitPoints()
        {
            if (null == CurrentArena || null == CurrentArena.ExitPoints)
                return;

            foreach (ExitPoint EP in CurrentArena.ExitPoints)
            {
                System.Guid ID = EP.GetGuid();
                if (ID.Equals(default(System.Guid)))
                    EP.CreateGuid();

                EditableExitPoint Op = new EditableExitPoint(CurrentArena, EP);
            }
        }

        /// <summary>
        /// Pickups are wrapped as they are, with no guid check. Hit testing later finds them
        /// through Pickup.PickupGuid.
        /// </summary>
        protected void PopulatePickups()
        {
            if( null == CurrentArena || null == CurrentArena.Pickups )
                return;

            foreach (Pickup Pickup in CurrentArena.Pickups)
            {
                EditablePickup Op = new EditablePickup(CurrentArena, Pickup);
            }
        }

        /// <summary>
        /// Each pickup spawn point gets an EditablePickupSpawnPoint, which
        /// GetScriptableObjectsAtLocation later finds by guid.
        /// </summary>
        protected void PopulatePickupSpawnPoints()
        {
            if (null == CurrentArena || null == CurrentArena.PickupSpawnPoints)
                return;

            foreach (PickupSpawnPoint SP in CurrentArena.PickupSpawnPoints)
            {
                EditablePickupSpawnPoint Op = new EditablePickupSpawnPoint(CurrentArena, SP);
            }
        }

        /// <summary>
        /// Each nav point gets an EditableNavPoint, which hit testing and DestroyArena later look
        /// up by guid.
        /// </summary>
        protected void PopulateNavPoints()
        {
            if (null == CurrentArena || null == CurrentArena.NavPoints)
                return;

            foreach (NavPoint NP in CurrentArena.NavPoints)
            {
                EditableNavPoint Op = new EditableNavPoint(CurrentArena, NP);
            }
        }

        /// <summary>
        /// Only three entity kinds get wrappers, tested in order: PickupSpawner, FoliageInstance,
        /// then Portal. TypeCanCastTo matches subclasses, so a type deriving from an earlier entry
        /// takes that branch. Any other entity stays unwrapped.
        /// </summary>
        protected void PopulateEntities()
        {
            if (null == CurrentArena || null == CurrentArena.Entities)
                return;

            foreach (Inversion2D.IEntity Ent in CurrentArena.Entities)
            {
                if (TypeHelpers.TypeCanCastTo(Ent.GetType(), typeof(PickupSpawner)))
                {
                    EditablePickupSpawner Op = new EditablePickupSpawner(CurrentArena, (PickupSpawner)Ent);
                }
                else if (TypeHelpers.TypeCanCastTo(Ent.GetType(), typeof(FoliageInstance)))
                {
                    EditableFoliageInstance Op = new EditableFoliageInstance(CurrentArena, (FoliageInstance)Ent);
                }
                else if (TypeHelpers.TypeCanCastTo(Ent.GetType(), typeof(Portal)))
                {
                    EditablePortal Op = new EditablePortal(CurrentArena, (Portal)Ent);
                }
            }
        }

        /// <summary>
        /// Every arena sprite is cast to GameSprite for its wrapper, so the Sprites list is
        /// expected to hold only GameSprite instances.
        /// </summary>
        protected void PopulateSprites()
        {
            if (null == CurrentArena || null == CurrentArena.Sprites)
                return;

            foreach (Sprite2DAnimating Sprite in CurrentArena.Sprites)
            {
                EditableSprite2DAnimating EditSprite = new EditableSprite2DAnimating(CurrentArena, (GameSprite)Sprite);
            }
        }

        /// <summary>
        /// Starts from CollEd's options and appends this editor's items. Each item's text is its
        /// command, and OnRightClickOption matches that text, or its prefix, to decide what to run.
        /// </summary>
        public DynamicArray<ToolStripMenuItem> GetRightClickContextualOptions(Xna.Vector2 mouseWorldPos)
        {
            DynamicArray<ToolStripMenuItem> options = CollEd.GetRightClickContextualOptions(mouseWorldPos);

            // Edit Properties needs exactly one general object. Because TypeCanCastTo also accepts
            // EditableAISpawnPoint as an EditableSpawnPoint, AI spawn points are filtered out
            // before the initial-spawn item is added.
            if (1 == SelectedGeneralObjects.Count)
            {
                options.Add(new ToolStripMenuItem(EditPropertiesStr));
                
                if(TypeHelpers.TypeCanCastTo( SelectedGeneralObjects[0].GetType(), typeof(EditableSpawnPoint) ) )
                {
                    if(!(TypeHelpers.TypeCanCastTo(SelectedGeneralObjects[0].GetType(), typeof(EditableAISpawnPoint) ) ) )
                        options.Add(new ToolStripMenuItem(SetInitialSpawnPointStr));
                }
            }

            // Sprite options appear only when the general selection is non-empty and all sprites.
            // The label suffix is the texture name for one sprite and, for example, "3 items" for
            // three.
            if (AllObjectsAreOfType(SelectedGeneralObjects, typeof(EditableSprite2DAnimating)))
            {
                string resName = SelectedGeneralObjects.Count.ToString() + " items";
                if( 1 == SelectedGeneralObjects.Count )
                {
                    resName = ( (EditableSprite2DAnimating)SelectedGeneralObjects[ 0 ] ).Sprite.TextureName;
                }

                // At most one forward item and one back item are added. Forward appears as soon as
                // any sprite is below 255 and back as soon as any is above 0. For example, sprites
                // on layers 0 and 255 yield forward from the first and back from the second.
                bool bMoveForwardSpecified = false;
                bool bMoveBackSpecified = false;
                foreach (EditableObject obj in SelectedGeneralObjects)
                {
                    EditableSprite2DAnimating editSprite = obj as EditableSprite2DAnimating;
                    if (null == editSprite || (bMoveForwardSpecified && bMoveBackSpecified))
                    {
                        continue;
                    }

                    string curItemName = resName;
                    if( 1 == SelectedGeneralObjects.Count )
                    {
                        // With a single sprite the label gains its layer, for example "Bring
                        // forward rock.png (current layer: 3)". This is why OnRightClickOption
                        // matches these items by prefix.
                        curItemName += " (current layer: " + editSprite.Sprite.Layer + ")";
                    }

                    if (!bMoveForwardSpecified && editSprite.Sprite.Layer < 255u)
                    {
                        options.Add(new ToolStripMenuItem(MoveForwardStr + curItemName));
                        bMoveForwardSpecified = true;
                    }

                    if (!bMoveBackSpecified && editSprite.Sprite.Layer != 0u)
                    {
                        options.Add(new ToolStripMenuItem(MoveBackStr + curItemName));
                        bMoveBackSpecified = true;
                    }
                }

                options.Add(new ToolStripMenuItem(EnableParticleCollisionStr));
                options.Add(new ToolStripMenuItem(DisableParticleCollisionStr));
            }

            // Flip and attach are offered whenever either editor has anything selected.
            if (SelectedGeneralObjects.Count > 0 || CollEd.SelectedObjects.Count>0 )
            {
                options.Add(new ToolStripMenuItem(FlipHorizontalStr));
                options.Add(new ToolStripMenuItem(FlipVerticalStr));

                options.Add(new ToolStripMenuItem(AttachString));
            }

            // Uses the exact-type check, so only EditableCollisionBlock and
            // EditableSprite2DAnimating themselves enable Make Squishy.
            if (SelectionContainsAny(typeof(EditableCollisionBlock)) || SelectionContainsAny(typeof(EditableSprite2DAnimating)))
            {
                options.Add(new ToolStripMenuItem(MakeSquishyString));
            }
			
			// Arena properties, layers and game launch are offered on every right click, whatever
			// is selected.
			ToolStripMenuItem arenaPropertyMenuItem = new ToolStripMenuItem(EditArenaStr);
			options.Add(arenaPropertyMenuItem);
            
            ToolStripMenuItem arenaLayerItem = new ToolStripMenuItem(EditLayersStr);
            options.Add(arenaLayerItem);

            ToolStripMenuItem gameLauncher = new ToolStripMenuItem(LaunchGameStr);
            options.Add(gameLauncher);

            return options;
        }

        /// <summary>
        /// Builds an "Actions" submenu with one item per action, named by its type. Each item holds
        /// Edit, Remove and a Conditions menu with a remove entry per condition and an add entry
        /// per condition subtype, followed by an "Add New" list of action types. Each leaf's Tag
        /// carries the object with an index, type or condition, and the handlers cast Tag back to
        /// exactly that KeyValuePair shape, so the two must stay in step.
        /// </summary>
        public static void AddScriptableActionMenuItems(DynamicArray<ToolStripMenuItem> options, EditableObject obj, ScriptableAction[] actions, int actionCount)
        {
            ToolStripMenuItem classMenuItem = new ToolStripMenuItem(ActionsStr);

            if (null != actions)
            {
                // Only the first actionCount entries are listed, so the array may be longer than
                // the number of actions in use.
                for (int actionIndex = 0; actionIndex < actionCount; ++actionIndex)
                {
                    ScriptableAction action = actions[actionIndex];

                    var actionType = action.GetType();
                    string fullName = actionType.Name;
                    
                    // This pair of object and action index is the Tag shape that
                    // OnEditScriptableAction and OnRemoveScriptableAction cast back.
                    var actionKVP = new KeyValuePair<EditableObject, int>(obj, actionIndex);

                    ToolStripMenuItem actionMenuItem = new ToolStripMenuItem(fullName);

                    ToolStripMenuItem editMenuItem = new ToolStripMenuItem(EditActionStr, null, OnEditScriptableAction);
                    editMenuItem.Tag = actionKVP;
                    actionMenuItem.DropDownItems.Add(editMenuItem);

                    ToolStripMenuItem removeMenuItem = new ToolStripMenuItem(RemoveActionStr, null, OnRemoveScriptableAction);
                    removeMenuItem.Tag = actionKVP;
                    actionMenuItem.DropDownItems.Add(removeMenuItem);

                    var conditionMenu = new ToolStripMenuItem(EditConditionsStr);
                    if (null != action.Conditions)
                    {
                        foreach (ScriptableActionCondition actionCondition in action.Conditions)
                        {
                            var removeTypeName = "Remove " + actionCondition.GetType().Name;
                            var removeConditionMenuItem = new ToolStripMenuItem(removeTypeName, null, OnRemoveActionCondition);
                            var removeConditionKVP = new KeyValuePair<int, ScriptableActionCondition>(actionIndex, actionCondition);
                            // The remove Tag nests the action index with the condition instance
                            // itself, so OnRemoveActionCondition removes by reference rather than
                            // by position.
                            removeConditionMenuItem.Tag = new KeyValuePair<EditableObject,
                                KeyValuePair<int, ScriptableActionCondition>>(obj, removeConditionKVP);
                            conditionMenu.DropDownItems.Add(removeConditionMenuItem);
                        }
                    }

                    var addConditionMenu = new ToolStripMenuItem(AddConditionStr);
                    // Every ScriptableActionCondition subtype is offered, with no attribute
                    // filter, unlike the action list below.
                    var conditionTypes = TypeHelpers.GetSubTypes(typeof(ScriptableActionCondition));
                    for (int conditionIndex = 0; conditionIndex < conditionTypes.Count; ++conditionIndex)
                    {
                        System.Type conditionType = conditionTypes[conditionIndex];
                        string conditionName = conditionType.Name;

                        var newConditionMenuItem = new ToolStripMenuItem("Add New " + conditionName, null, OnAddActionCondition);
                        var conditionKVP = new KeyValuePair<int, Type>(actionIndex, conditionType);
                        newConditionMenuItem.Tag = new KeyValuePair<EditableObject, KeyValuePair<int, Type>>(obj, conditionKVP);
                        addConditionMenu.DropDownItems.Add(newConditionMenuItem);
                    }
                    conditionMenu.DropDownItems.Add(addConditionMenu);

                    actionMenuItem.DropDownItems.Add(conditionMenu);

                    classMenuItem.DropDownItems.Add(actionMenuItem);
                }
            }

            var newActionMenuItem = new ToolStripMenuItem(AddActionStr);
            var tmpList = TypeHelpers.GetSubTypes(typeof(ScriptableAction));
            for (int TypeIdx = 0; TypeIdx < tmpList.Count; ++TypeIdx)
            {
                System.Type type = tmpList[TypeIdx];
                // With inherit set to false, only EditorVisibleAttribute placed directly on the
                // type counts, so a subtype that merely inherits it is skipped.
                object[] attrVals = type.GetCustomAttributes(typeof(EditorVisibleAttribute), false);

                if (null == attrVals || 0 == attrVals.Length)
                    continue;

                ToolStripMenuItem addNewActionDetailsMenuItem = new ToolStripMenuItem(type.Name, null, OnAddScriptableAction);
                addNewActionDetailsMenuItem.Tag = new KeyValuePair<EditableObject, Type>(obj, type);
                newActionMenuItem.DropDownItems.Add(addNewActionDetailsMenuItem);
            }

            classMenuItem.DropDownItems.Add(newActionMenuItem);

            options.Add(classMenuItem);
        }

        public static void OnEditScriptableAction(object sender, EventArgs args)
        {
            var menuItem = (ToolStripMenuItem)sender;
            var objAndActionIndex = (KeyValuePair<EditableObject, int>)menuItem.Tag;
            EditScriptableAction(objAndActionIndex.Key, objAndActionIndex.Value);
        }

        public static void OnRemoveScriptableAction(object sender, EventArgs args)
        {
            var menuItem = (ToolStripMenuItem)sender;
            var objAndActionIndex = (KeyValuePair<EditableObject, int>)menuItem.Tag;
            RemoveScriptableAction(objAndActionIndex.Key, objAndActionIndex.Value);
        }

        /// <summary>
        /// The Tag object is cast to EditableCollisionBlock, so adding actions works only for
        /// blocks. The new action is appended at the end: a block with 2 actions gets the new one
        /// at index 2, which then opens in the edit form.
        /// </summary>
        public static void OnAddScriptableAction(object sender, EventArgs args)
        {
            var menuItem = (ToolStripMenuItem)sender;
            var objAndActionType = (KeyValuePair<EditableObject, Type>)menuItem.Tag;
            EditableCollisionBlock EditBlock = (EditableCollisionBlock)objAndActionType.Key;
            AddActionToBlock(EditBlock, objAndActionType.Value);

            var actionIndex = EditBlock.Actions.Count - 1;
            EditScriptableAction(EditBlock, actionIndex);
        }

        /// <summary>
        /// The reflection form resolves a member path on the edited object. For a block this is
        /// "Actions.2". For any other object it is cast to EditableSpriteVolume and given
        /// "EditedObject.InnerVolume.Actions.2", so a third type would fail that cast.
        /// </summary>
        public static void EditScriptableAction(EditableObject obj, int actionIndex)
        {
            ReflectionBasedEditingForm editForm = new ReflectionBasedEditingForm();
            EditableCollisionBlock EditBlock = obj as EditableCollisionBlock;
            if (null != EditBlock)
            {
                editForm.Init(EditBlock, "Actions." + actionIndex, typeof(EditableCollisionBlock));
            }
            else
            {
                var EditVol = (EditableSpriteVolume)obj;
                editForm.Init(EditVol, "EditedObject.InnerVolume.Actions." + actionIndex, typeof(EditableSpriteVolume));
            }
            
            CenterDialogOnCursor(editForm);

            editForm.Show();
        }

        /// <summary>
        /// BeginEdit runs before the change and FinishEdit after it, so the transaction spans the
        /// block's state on both sides. It is then pushed onto the undo stack. The add paths below
        /// follow the same bracket.
        /// </summary>
        public static void RemoveScriptableAction(EditableObject obj, int actionIndex)
        {
            EditableCollisionBlock EditBlock = (EditableCollisionBlock)obj;

            Transaction trans = new Transaction(ETransactionType.Edit);
            trans.BeginEdit(EditBlock);
            EditBlock.Actions.Remove(actionIndex);
            EditBlock.Update();
            trans.FinishEdit(EditBlock);
            UndoSystem.GetUndoSystem().AddTransaction(trans);
        }

        private static void AddActionToBlock(EditableCollisionBlock block, System.Type actionType)
        {
            Transaction trans = new Transaction(ETransactionType.Edit);
            trans.BeginEdit(block);
            // Actions is passed by ref so that a null action list can be replaced with a new one
            // before the append.
            AddItemOfTypeToArray(ref block.Actions, actionType);
            block.Update();
            trans.FinishEdit(block);
            UndoSystem.GetUndoSystem().AddTransaction(trans);
        }

        /// <summary>
        /// After the condition is added, the same action's edit form is opened so the new condition
        /// can be set up immediately.
        /// </summary>
        private static void OnAddActionCondition(object sender, EventArgs args)
        {
            var menuItem = (ToolStripMenuItem)sender;
            var objAndActionAndType = (KeyValuePair<EditableObject, KeyValuePair<int, Type>>)menuItem.Tag;
            EditableCollisionBlock EditBlock = (EditableCollisionBlock)objAndActionAndType.Key;
            AddConditionToAction(EditBlock, EditBlock.Actions[objAndActionAndType.Value.Key], objAndActionAndType.Value.Value);

            var actionIndex = objAndActionAndType.Value.Key;
            EditScriptableAction(EditBlock, actionIndex);
        }

        private static void AddConditionToAction(EditableCollisionBlock block, ScriptableAction action, Type conditionType)
        {
            Transaction trans = new Transaction(ETransactionType.Edit);
            trans.BeginEdit(block);
            // Conditions is passed by ref, so an action with no condition list gets one created
            // here.
            AddItemOfTypeToArray(ref action.Conditions, conditionType);
            block.Update();
            trans.FinishEdit(block);
            UndoSystem.GetUndoSystem().AddTransaction(trans);
        }

        /// <summary>
        /// The condition is removed by reference from its action inside an edit transaction on the
        /// owning block, which makes the removal undoable.
        /// </summary>
        private static void OnRemoveActionCondition(object sender, EventArgs args)
        {
            var menuItem = (ToolStripMenuItem)sender;
            var objAndActionAndCondition = (KeyValuePair<EditableObject, KeyValuePair<int, ScriptableActionCondition>>)menuItem.Tag;
            EditableCollisionBlock EditBlock = (EditableCollisionBlock)objAndActionAndCondition.Key;
            ScriptableAction Action = EditBlock.Actions[objAndActionAndCondition.Value.Key];
            ScriptableActionCondition Condition = objAndActionAndCondition.Value.Value;

            Transaction trans = new Transaction(ETransactionType.Edit);
            trans.BeginEdit(EditBlock);
            ArrayHelpers.RemoveUniqueReference(Action.Conditions, Condition);
            trans.FinishEdit(EditBlock);
            UndoSystem.GetUndoSystem().AddTransaction(trans);
        }

        /// <summary>
        /// The ref parameter lets a null array be replaced. itemType needs a parameterless
        /// constructor and must be assignable to T, or the creation or the cast throws.
        /// </summary>
        private static void AddItemOfTypeToArray<T>(ref DynamicArray<T> array, System.Type itemType)
        {
            if (null == array)
                array = new DynamicArray<T>();
            array.Add((T)Activator.CreateInstance(itemType));
        }

        /// <summary>
        /// Returns true at the first object that can cast to the type, and false for an empty
        /// array.
        /// </summary>
        private static bool AnyObjectsAreOfType(DynamicArray<EditableObject> objects, System.Type type)
        {
            foreach (EditableObject obj in objects)
            {
                if (TypeHelpers.TypeCanCastTo(obj.GetType(), type))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// An empty array gives false, which keeps sprite-only menu items off an empty selection.
        /// </summary>
        private static bool AllObjectsAreOfType(DynamicArray<EditableObject> objects, System.Type type)
        {
            if (0 == objects.Count)
                return false;

            foreach (EditableObject obj in objects)
            {
                if (!TypeHelpers.TypeCanCastTo(obj.GetType(), type))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Cases ending in return are fully handled here. Cases ending in break fall through to the
        /// prefix checks and then reach CollEd.OnRightClickOption, as does any text not matched
        /// here. The layer items carry a variable suffix, so they can only be matched by prefix
        /// after the switch.
        /// </summary>
        public void OnRightClickOption(string option)
        {
            switch (option)
            {
                case LaunchGameStr:
                    {
                        AskLaunchGame();
                    } return;

                case EditArenaStr:
                    {
                        EditArenaProperties();
                    } break;
                    
                case EditLayersStr:
                    {
                        this.EditArenaLayers();
                    }break;

                case SetInitialSpawnPointStr:
                    {
                        SetSelectedSpawnPointAsInitialSpawnPoint();
                    } return;

                case EditPropertiesStr:
                    {
                        EditSelectedItemProperties();
                    } return;

                case EnableParticleCollisionStr:
                    {
                        SetRenderPassesOnSelectedSprites(RenderCamera.ERenderPass.Collision, true);
                    } return;

                case DisableParticleCollisionStr:
                    {
                        SetRenderPassesOnSelectedSprites(RenderCamera.ERenderPass.Collision, false);
                    } return;

                case FlipHorizontalStr:
                    {
                        FlipSelectedObjects(EAxis.X_Axis);
                    } return;

                case FlipVerticalStr:
                    {
                        FlipSelectedObjects(EAxis.Y_Axis);
                    } return;

                case MakeSquishyString:
                    {
                        OpenMakeSquishyDialog();
                    } break;

                case AttachString:
                    {
                        OpenObjectAttachmentDialog();
                    } break;
            }

            if( option.StartsWith( MoveForwardStr ) )
            {
                IncrementLayerForSelectedSprites(1);
            }
            else if( option.StartsWith( MoveBackStr ) )
            {
                IncrementLayerForSelectedSprites(-1);
            }
            else
            {
                CollEd.OnRightClickOption(option);
            }
        }

        /// <summary>
        /// Asks for confirmation, saves the arena through a modal SavingMapDialog to an autosave
        /// file, locates Paperbound.exe under the project root, and starts it on that map. Each
        /// failure shows a message and returns false without starting anything.
        /// </summary>
        public bool AskLaunchGame()
        {
            bool bShouldLaunchGame = System.Windows.Forms.DialogResult.Yes == System.Windows.Forms.MessageBox.Show("Launch this level in an instance of the game?", "Launch Game?", MessageBoxButtons.YesNo);
            if (!bShouldLaunchGame)
            {
                return false;
            }

            SavingMapDialog saveMapDialog = new SavingMapDialog();

            string dir = Application.StartupPath + "/Autosave";
            // CreateDirectory returns information for the folder whether or not it already
            // existed. Exists is checked to catch a folder that still could not be made.
            DirectoryInfo dirInfo = Directory.CreateDirectory(dir);
            if (!dirInfo.Exists)
            {
                MessageBox.Show("Could not create directory " + (dir) + ". Game will not be launched.");
                return false;
            }

            // Arena "Cave" becomes "Autosave/Cave_autosave.inv", while a name already containing
            // the suffix, such as "Cave_autosave", is not suffixed again. The suffix makes
            // SaveArena keep the arena name and leave the dirty flags set. The ".inv" extension
            // selects the binary serializer.
            string mapFilename = dir + "/" + CurrentArena.Name;
            if (!CurrentArena.Name.Contains(AutoSaveSuffix))
                mapFilename += AutoSaveSuffix;
            mapFilename += ".inv";
            saveMapDialog.Text = "Saving " + mapFilename;
            saveMapDialog.InfoText.Text = "Saving " + mapFilename;
            saveMapDialog.Editor = this;
            saveMapDialog.MapFilename = mapFilename;
            saveMapDialog.ShowDialog();
            bool bSaveSucceeded = saveMapDialog.SaveState == SavingMapDialog.ESaveState.Success;

            if (!bSaveSucceeded)
            {
                MessageBox.Show("Error saving file. Game will not be launched");
                return false;
            }

            GameProcess = new System.Diagnostics.Process();

            string dirname = Application.StartupPath;
            string rootdirname;
            
            // The root is cut from the startup path at the first "Inversion2D", or failing that at
            // "Paperbound". If neither appears in the path, the launch stops.
            int Inversion2DFolderIndex = dirname.IndexOf( "Inversion2D" );
            if( -1 == Inversion2DFolderIndex )
            {
                Inversion2DFolderIndex = dirname.IndexOf( @"Paperbound");
                if( -1 == Inversion2DFolderIndex )
                {
                    MessageBox.Show("Cannot find the game executable", "Error", System.Windows.Forms.MessageBoxButtons.OK);
                    return false;
                }
                rootdirname = dirname.Substring( 0, Inversion2DFolderIndex + "Paperbound".Length );
            }
            else
            {
                rootdirname = dirname.Substring( 0, Inversion2DFolderIndex + "Inversion2D".Length );
            }
            // The cut must end on a whole folder name: in "Inversion2DEditor" it would leave "Inversion2D".
            int folderEndIndex = dirname.IndexOfAny( new char[] { '/', '\\' }, rootdirname.Length );
            // For "C:\src\Inversion2DEditor\bin", the first cut gives "C:\src\Inversion2D". The
            // next separator is at index 24, so the root becomes "C:\src\Inversion2DEditor". With
            // no separator after the cut, the whole startup path is used.
            rootdirname = ( -1 == folderEndIndex ) ? dirname : dirname.Substring( 0, folderEndIndex );

            // Searches the root and all its subfolders and launches the first match returned.
            string[] executables = Directory.GetFiles(rootdirname, @"Paperbound.exe", SearchOption.AllDirectories);
            if( 0 == executables.Length )
            {
                MessageBox.Show("Cannot find the game executable", "Error", System.Windows.Forms.MessageBoxButtons.OK);
                return false;
            }

            GameProcess.StartInfo.FileName = executables[0];
            // The map path is wrapped in quotes so that paths containing spaces arrive as a single
            // argument.
            GameProcess.StartInfo.Arguments = "+map \"" + mapFilename + "\" -windowed -keyboardPlayerOne";
            GameProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(GameProcess.StartInfo.FileName);
            // Under Mono the exe is not started by the OS: it runs as an argument of the mono program.
            if( null != Type.GetType( "Mono.Runtime" ) )
            {
                GameProcess.StartInfo.Arguments = "\"" + GameProcess.StartInfo.FileName + "\" " + GameProcess.StartInfo.Arguments;
                GameProcess.StartInfo.FileName = "mono";
            }
			// With UseShellExecute off, the file, or mono under Mono, is started directly as a
			// process rather than through the shell.
			GameProcess.StartInfo.UseShellExecute = false;

			GameProcess.Start();

			return true;
        }
        
        /// <summary>
        /// The sender must be a Form, and Escape closes it.
        /// </summary>
        protected void Keyboard_KeyDown(object sender, System.Windows.Forms.KeyEventArgs args)
        {
			Form GameForm = (Form) sender;

			if (Keys.Escape == args.KeyCode )
			{
				GameForm.Close();
			}
		}

        /** Helper function to capture the process's in/out streams */
        protected void CaptureStream(StreamReader stream)
        {
            // Reading stops at the end of the stream or at the first empty line. Each line is
            // echoed to the console with a "GAME: " prefix.
            for (string str = stream.ReadLine(); null != str && str.Length > 0; str = stream.ReadLine())
            {
                System.Console.WriteLine("GAME: " + str);
            }
        }

        protected void CaptureGameOutput(object source, System.EventArgs e)
        {
            // Once GameProcess_Exited has set the flag, the next call drops the process reference
            // and resets the flag instead of reading standard output.
            if (bGameProcessTerminated)
            {
                GameProcess = null;
                bGameProcessTerminated = false;
                return;
            }

            CaptureStream(GameProcess.StandardOutput);
        }

        /// <summary>
        /// Both output streams are drained before the flag is set, so the next CaptureGameOutput
        /// call only has to release the process.
        /// </summary>
        private void GameProcess_Exited(object sender, System.EventArgs e)
        {
            CaptureStream(GameProcess.StandardOutput);
            CaptureStream(GameProcess.StandardError);
            bGameProcessTerminated = true;
        }

        /// <summary>
        /// StartPosition must be Manual for Location to take effect. A 400x300 dialog with the
        /// cursor at (1000, 500) opens with its top-left at (800, 350). The form is also shown
        /// here, as a modeless window.
        /// </summary>
        public static void CenterDialogOnCursor(Form dlg)
        {
            dlg.StartPosition = FormStartPosition.Manual;
            dlg.Location = Cursor.Position - new System.Drawing.Size(dlg.Width / 2, dlg.Height / 2);

            dlg.Show();
        }

        public void SetCurrentArena(Arena arena)
        {
            // TheEditor is the static singleton, and its ClearSelectedObjects also clears CollEd.
            // CollEd is cleared directly only when no singleton exists yet.
            if (null != TheEditor)
                TheEditor.ClearSelectedObjects();
            else if (null != CollEd)
                CollEd.ClearSelectedObjects();

            // Re-setting the same arena skips the rebuild. Otherwise the old wrappers are
            // destroyed before CurrentArena changes, new wrappers are built, and then CollEd is
            // pointed at the arena.
            if (arena != CurrentArena)
            {
                DestroyArena();

                CurrentArena = arena;
                PopulateSpawnPoints();
                PopulateExitPoints();
                PopulatePickups();
                PopulatePickupSpawnPoints();
                PopulateNavPoints();
                PopulateEntities();
                PopulateSprites();

                CollEd.SetCurrentArena(arena);

                // OnNewLevel runs only for a non-null arena, so after unloading, ArenaProperties
                // and Layers stay null.
                if (null != CurrentArena)
                {
                    OnNewLevel();
                }
            }

            // The undo history is cleared on every call, including one that passes the current
            // arena again.
            UndoSystem.GetUndoSystem().Clear();
        }

        /// <summary>
        /// Each wrapper is looked up by its data object's guid and destroyed if found. The guid is
        /// unregistered whether or not a wrapper existed.
        /// </summary>
        private void DestroyScriptableObjectArray<T>(DynamicArray<T> objs) where T : Inversion2D.ScriptableObject
        {
            UndoSystem undoSystem = UndoSystem.GetUndoSystem();
            for (int i = 0; i < objs.Count; ++i)
            {
                Inversion2D.ScriptableObject obj = objs[i];
                Guid guid = obj.GetGuid();

                EditableObject editObj = undoSystem.GetObject(guid);
                if (null != editObj)
                    editObj.Destroy();
                undoSystem.UnregisterObject(guid);
            }
        }

        /// <summary>
        /// Here the guid is unregistered only when a wrapper was found. The cast requires that any
        /// object registered under an entity's guid is an EditableEntity.
        /// </summary>
        private void DestroyEntityArray<T>(DynamicArray<T> ents) where T : Inversion2D.IEntity
        {
            UndoSystem undoSystem = UndoSystem.GetUndoSystem();
            for (int i = 0; i < ents.Count; ++i)
            {
                Inversion2D.IEntity ent = ents[i];
                EditableEntity editEnt = (EditableEntity)(undoSystem.GetObject(ent.GetGuid()));
                if (null != editEnt)
                {
                    editEnt.Destroy();
                    undoSystem.UnregisterObject(ent.GetGuid());
                }
            }
        }

        /// <summary>
        /// Editor-side views go first: property and layer wrappers, the selection boxes and
        /// CollEd's arena reference. The editable wrappers of each arena list come next, and the
        /// arena itself is destroyed last.
        /// </summary>
        private void DestroyArena()
        {
            if (null != this.ArenaProperties)
            {
                this.ArenaProperties.Destroy();
                this.ArenaProperties=null;
            }

            if (null != this.Layers)
            {
                this.Layers.Destroy();
                this.Layers=null;
            }

            if (null != SelectedImagesBoxes)
            {
                SelectedImagesBoxes.Destroy();
                SelectedImagesBoxes = null;
            }

            CollEd.SetCurrentArena(null);
            if (null != CurrentArena)
            {
                UndoSystem undoSystem = UndoSystem.GetUndoSystem();
                DestroyScriptableObjectArray(CurrentArena.SpawnPoints);

                DestroyScriptableObjectArray(CurrentArena.AISpawnPoints);

                for( int i=0; i<CurrentArena.ExitPoints.Count; ++i )
                {
                    ExitPoint point = CurrentArena.ExitPoints[i];

                    Guid guid = point.GetGuid();
                    // The object registered under each exit point's guid is cast to
                    // EditableExitPoint and destroyed.
                    EditableExitPoint EditPoint = (EditableExitPoint)undoSystem.GetObject(guid);
                    EditPoint.Destroy();
                }

                DestroyScriptableObjectArray(CurrentArena.Pickups);

                DestroyScriptableObjectArray(CurrentArena.PickupSpawnPoints);

                DestroyScriptableObjectArray(CurrentArena.NavPoints);

                // Sprites are only unregistered from the undo system by SpriteGuid.
                for (int i = 0; i < CurrentArena.Sprites.Count; ++i)
                {
                    Sprite2DAnimating sprite = CurrentArena.Sprites[i];
                    undoSystem.UnregisterObject(sprite.SpriteGuid);
                }

                DestroyEntityArray(CurrentArena.Entities);

                CurrentArena.Destroy(null);
            }
        }

        /** Saves the current level with the given filename */
        public bool SaveLevel(string filename)
        {
            // Saves CollEd's current arena, which SetCurrentArena keeps equal to CurrentArena.
            return SaveArena(CollEd.GetCurrentArena(), filename);
        }

        /** Loads the level with the given filename */
        public void LoadLevel(string filename)
        {
            // Unloading first destroys the old wrappers and clears undo before the new file is
            // read. The name comes from the file: "maps/Cave.inv" gives "Cave".
            UnloadLevel();

            Arena NewArena = LoadArena(filename);
            NewArena.Name = Path.GetFileNameWithoutExtension(filename);

            SetCurrentArena(NewArena);

            // A full collection and finalizer pass runs after the swap to reclaim the old arena's
            // objects.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /** Unloads the current level */
        public void UnloadLevel()
        {
            SetCurrentArena(null);

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /** Creates a new arena and opens it in the editor session */
        public void CreateNewLevel()
        {
            // Unloads the current level, then builds a blank arena on the shared MainScene, as
            // Init does.
            UnloadLevel();

            Arena NewArena = new Inversion2D.Arena(-1, MainScene);
            SetCurrentArena(NewArena);


            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /** saves the given arena in the specified map */
        public bool SaveArena(Arena arena, string filename)
        {
            // Serialization writes to "<filename>.tmp", for example "Cave.inv.tmp". The existing
            // map is deleted and replaced by the temp file only after writing completes. Blocks
            // without a collision mesh are removed for the write and appended back afterwards, so
            // they end up at the end of Blocks.
            string FilenameTemp = filename + ".tmp";

            FileStream MapFile;
            try
            {
                MapFile = new System.IO.FileStream(FilenameTemp, FileMode.Create, FileAccess.Write);
            }
            catch (Exception ex)
            {
                // An exception while opening the temp file is logged and turned into a null
                // stream, which the check below reports as a failed save.
                Console.WriteLine(String.Format("Saving map {0} failed with the following exception: \n\n{1}", filename, ex.ToString()));
                MapFile = null;
            }

            if (null == MapFile)
            {
                System.Console.WriteLine("Could not open file " + FilenameTemp + "for saving");
                return false;
            }

            // A normal save renames the arena to the file stem. An autosave keeps the current name
            // unless it is empty, so saving "Cave" to "Cave_autosave.inv" keeps "Cave".
            if (!filename.Contains(AutoSaveSuffix) || 0 == arena.Name.Length)
                arena.Name = System.IO.Path.GetFileNameWithoutExtension(filename);

            arena.ArenaVersion = Arena.CurrentArenaVersion;

            // Remove any block that can't export its collision mesh for some reason
            DynamicArray<Arena.CollisionBlock> BadBlocks = new DynamicArray<Arena.CollisionBlock>();
            // The loop runs backwards so that Remove(i) shifts only entries that have already been
            // checked.
            for (int i = arena.Blocks.Count - 1; i >= 0; --i)
            {
                bool bCanExportMesh = null != arena.Blocks[i].CollisionMesh;
                if (!bCanExportMesh)
                {
                    BadBlocks.Add(arena.Blocks[i]);
                    arena.Blocks.Remove(i);
                }
            }

            DiskSerializer Serializer = null;
            // The extension picks the format: ".inv" writes binary and ".txt" writes text.
            if (filename.EndsWith(".inv"))
                Serializer = new DiskBinarySerializer(MapFile, true);
            else if( filename.EndsWith(".txt") )
                Serializer = new DiskTextSerializer(MapFile, true);
            // Asset references are recorded and written before the arena body is serialized.
            Serializer.RecordAssetReferences(arena);
            Serializer.WriteAssetReferences();
            Serializer.Serialize(arena, true);
            Serializer.PrintStatistics();
            Serializer.Close();
            MapFile.Dispose();

            try
            {
                // File.Delete does not throw when the file is missing, so a first save can go
                // straight to the move.
                File.Delete(filename);
                File.Move(FilenameTemp, filename);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Could not rename file '{0}' to '{1}'.\n{2}\n", FilenameTemp, filename, ex.ToString() );
                // On a failed rename the removed blocks are restored as well, so the arena in
                // memory keeps all its blocks either way.
                for (int i = 0; i < BadBlocks.Count; ++i)
                {
                    arena.Blocks.Add(BadBlocks[i]);
                }
                return false;
            }

            // Put back the blocks we removed earlier
            for (int i = 0; i < BadBlocks.Count; ++i)
            {
                Arena.CollisionBlock block = BadBlocks[i];
                arena.Blocks.Add(block);
            }

            // Dirty flags are cleared only for real saves. Autosaves leave unsaved changes marked.
            if (!filename.Contains(AutoSaveSuffix))
            {
                this.bDirty = false;
                this.CollEd.bDirty = false;
            }

            return true;
        }

        /** Loads a new arena with the specified filename */
        public Arena LoadArena(string filename)
        {
            Arena NewArena = ArenaSaveLoad.LoadArena(filename, true);
            // The loaded arena is attached to the editor's shared scene before post-load
            // processing runs.
            NewArena.SetScene(MainScene);

            DiskSerializer.ProcessObjectsToPostLoad();

            for( int Idx = 0; Idx < NewArena.Blocks.Count; ++Idx )
            {
                Arena.CollisionBlock Block = NewArena.Blocks[Idx];

                // A block is drawn solid only when it has a main material and allows solid
                // rendering. Otherwise it is shown as wireframe.
                Arena.CollisionBlock.ERenderingMode RenderingMode = Arena.CollisionBlock.ERenderingMode.Wireframe;
                if( null != Block.Material.MainMaterial && Block.AllowsSolidRenderingMode() )
                    RenderingMode = Arena.CollisionBlock.ERenderingMode.Solid;
                Block.SetRenderingMode( RenderingMode );
            }

            return NewArena;
        }

        /// <summary>
        /// Count grows to index + 1 when needed, so SetClipboard(4, c) with Count 3 makes Count 5
        /// and then fills slot 4.
        /// </summary>
        public void SetClipboard(int index, Clipboard clipboard)
        {
            if (Clipboards.Count <= index)
            {
                Clipboards.Count = index + 1;
            }
            Clipboards[index] = clipboard;
        }

        /// <summary>
        /// Out-of-range indices are ignored. The chosen clipboard's viewport is highlighted and all
        /// others get the unselected color.
        /// </summary>
        public void SetClipboardIndex(int index)
        {
            if (index >= 0 && index < Clipboards.Count)
            {
                ClipboardIndex = index;
                for (int i = 0; i < Clipboards.Count; ++i )
                {
                    BrowserForm.GetClipboardViewportControl(i).BackgroundColor = (i == index) ? Xna.Color.DeepSkyBlue : UnselectedClipboardBackgroundColor;
                }
            }
        }

        public int GetClipboardIndex()
        {
            return ClipboardIndex;
        }

        /// <summary>
        /// Copies the general selection followed by the collision selection. The index is not
        /// range-checked.
        /// </summary>
        public void CopyToClipboard( int index )
        {
            DynamicArray<EditableObject> copiedObjects = new DynamicArray<EditableObject>();
            copiedObjects.Add(SelectedGeneralObjects);
            copiedObjects.Add(CollEd.SelectedObjects);
            Clipboards[index].SetContents(copiedObjects);
        }

        /// <summary>
        /// Collision objects are pasted by CollEd at the given location. The clipboard's other
        /// objects are kept only if this editor owns their type. Each is rebuilt as a new instance
        /// of its type, moved by the location, and bound to the current arena if it is a sprite or
        /// foliage. Everything pasted becomes the selection and is recorded as one Create
        /// transaction.
        /// </summary>
        public void PasteFromClipboard( int index, Xna.Vector3 location)
        {
            ClearSelectedObjects();
            Clipboard clipboard = Clipboards[index];
            DynamicArray<EditableObject> pastedCollisionObjects = CollEd.PasteFromClipboard( clipboard, location);
            DynamicArray<EditableObject> pastedEditableObjects = new DynamicArray<EditableObject>();
            clipboard.GetContents(pastedEditableObjects);
            for (int i = 0; i < pastedEditableObjects.Count; ++i)
            {
                if (this != UndoSystem.GetUndoSystem().GetEditorForType(pastedEditableObjects[i].GetType()))
                {
                    // After Remove(i), stepping i back means the element that moved into slot i is
                    // still checked.
                    pastedEditableObjects.Remove(i);
                    --i;
                }
            }

            DynamicArray<EditableObject> pastedObjects = new DynamicArray<EditableObject>();
            pastedObjects.Add(pastedCollisionObjects);
            foreach (EditableObject srcObject in pastedEditableObjects)
            {
                EditableObject dstObject = (EditableObject)Activator.CreateInstance(srcObject.GetType());
                dstObject.Recreate(srcObject, Guid.NewGuid(), /*bCopyGuids=*/true);
                // The location is applied as a translation on top of the recreated copy's own
                // transform.
                dstObject.Translate(location);
                dstObject.Update();

                if (dstObject is EditableSprite2DAnimating)
                {
                    EditableSprite2DAnimating dstSprite = (EditableSprite2DAnimating)dstObject;
                    dstSprite.SetContainingArena(this.CurrentArena);
                }
                else if (dstObject is EditableFoliageInstance)
                {
                    EditableFoliageInstance dstFoliage = (EditableFoliageInstance)dstObject;
                    dstFoliage.SetContainingArena(this.CurrentArena);
                }

                pastedObjects.Add(dstObject);
            }

            foreach (EditableObject pastedObj in pastedObjects)
            {
                if (!IsSelected(pastedObj))
                    SelectObject(pastedObj, ESelectionUpdate.Add);
            }

            // BeginEdit and FinishEdit run back to back, so the transaction records the pasted
            // objects as created without any edit between the two snapshots.
            if (pastedObjects.Count > 0)
            {
                Transaction createTransaction = new Transaction(ETransactionType.Create);
                createTransaction.BeginEdit(pastedObjects);
                createTransaction.FinishEdit(pastedObjects);
                UndoSystem.GetUndoSystem().AddTransaction(createTransaction);
            }
        }

        private void DestroyClipboards()
        {
            // For each slot, the viewport's geometry batcher is destroyed if it still exists, the
            // viewport scene is scheduled for destruction, and the clipboard is destroyed and its
            // slot set to null.
            for (int i = 0; i < Clipboards.Count; ++i)
            {
                EditorViewportControl clipboardControl = BrowserForm.GetClipboardViewportControl(i);
                if (!(clipboardControl.GetGeometryBatcher().IsDestroyed()))
                    clipboardControl.GetGeometryBatcher().Destroy();
                clipboardControl.GetScene().ScheduleDestruction(true);
                if (null != Clipboards[i])
                {
                    Clipboards[i].Destroy();
                    Clipboards[i] = null;
                }
            }
        }

        /** Gets the current edit mode */
        public EEditMode GetEditMode() { return EditMode; }
        public void SetEditMode(EEditMode editMode)
		{
			EditMode = editMode;
        }
        
        /** Toggles the edit mode */
        public void ToggleEditMode()
        {
            // Cycles through the modes using Count: from Cutting, (8 + 1) % 9 = 0 gives Draw.
            SetEditMode( (EEditMode)(((int)this.EditMode + 1) % (int)EEditMode.Count) );
        }

        /** Returns the current edit target */
        public EEditTarget GetEditTarget()
        {
            return EditTarget;
        }

        public void SetEditTarget(EEditTarget target)
        {
            EditTarget = target;
            // Sprites are visible only in the Images target and hidden in all others.
            SetSpritesVisibility( EEditTarget.Images == target );
        }

        public void ToggleEditTarget()
        {
            // Cycles Geometry, Images, UVs, Prefabs, then back to Geometry.
            SetEditTarget( (EEditTarget)(((int)this.EditTarget + 1) % (int)EEditTarget.Count) );
        }

        /** Returns a default cursor */
        public System.Windows.Forms.Cursor GetDefaultCursor() { return Cursors.Default; }

        /** Returns the translation cursor */
        public System.Windows.Forms.Cursor GetTranslationCursor() { return Cursors.Hand; }

        /** Returns the rotation cursor */
        public System.Windows.Forms.Cursor GetRotationCursor() { return Cursors.NoMove2D; }

        /** Returns the scaling cursor */
        public System.Windows.Forms.Cursor GetScalingCursor() { return Cursors.SizeAll; }
        
        /** Returns the extrusion cursor */
        public System.Windows.Forms.Cursor GetExtrusionCursor() { return Cursors.Cross; }

        /** Gets the selected objects */
        public DynamicArray<EditableObject> GetSelectedObjects()
        {
            // Returns a new array with the general objects first, then the collision objects,
            // using the same Add overload as CopyToClipboard.
            DynamicArray<EditableObject> Objects = new DynamicArray<EditableObject>(){ SelectedGeneralObjects, CollEd.SelectedObjects };

            return Objects;
        }

        private DynamicArray<EditableObject> GetTransactionObjects()
        {
            DynamicArray<EditableObject> objects = new DynamicArray<EditableObject>();
            // With no transaction in progress the result is empty. Otherwise objects are resolved
            // from the transaction's recorded guids at the time of the call.
            if (null == CurrentTransaction)
                return objects;

            foreach (Guid guid in CurrentTransaction.ObjectGuids)
            {
                EditableObject objEdit = UndoSystem.GetUndoSystem().GetObject(guid);
                objects.Add(objEdit);
            }

            return objects;
        }

        // Returns the maximal point among the selected objects in the given projection direction
        public Xna.Vector2 GetSelectedPointOfMaxProjection(Xna.Vector2 dir)
        {
            DynamicArray<EditableObject> objects = GetSelectedObjects();
            Xna.Vector3 dir3 = new Xna.Vector3(dir, 0f);
            float maxProj = float.MinValue;
            Xna.Vector3 maxPoint = new Xna.Vector3();

            foreach (EditableObject obj in objects)
            {
                Type t = obj.GetType();
                Xna.Vector3 curPoint;

                if (t == typeof(EditableCollisionVertex))
                {
                    curPoint = ((EditableCollisionVertex)obj).GetWorldLocation();
                    MiscMath.UpdateMaximalPoint(ref maxProj, ref maxPoint, ref dir3, ref curPoint);
                }
                else if (t == typeof(EditableCollisionEdge))
                {
                    EditableCollisionEdge edge = (EditableCollisionEdge)obj;
                    curPoint = edge.Start.GetWorldLocation();
                    MiscMath.UpdateMaximalPoint(ref maxProj, ref maxPoint, ref dir3, ref curPoint);
                    curPoint = edge.End.GetWorldLocation();
                    MiscMath.UpdateMaximalPoint(ref maxProj, ref maxPoint, ref dir3, ref curPoint);
                }

                // NOTE: In the case of collision blocks, the code internally assumes the block is in local space
                // and then does its own transform afterwards. Very ugly, but I don't have more time to do anything
                // better at the moment.
                else if (t == typeof(EditableCollisionBlock))
                {
                    EditableCollisionBlock block = (EditableCollisionBlock)obj;
                    // The direction is moved into the block's local space with the inverse matrix,
                    // the block's points are compared there, and the winning point is moved back
                    // to world space afterwards.
                    Xna.Vector3 curDir = Xna.Vector3.TransformNormal(dir3, block.InvTransformMatrix);
                    Xna.Vector3[] points;
                    int numPoints;

                    // The collision mesh points are used when a mesh exists. Otherwise the block's
                    // control points are used.
                    if (null != block.Block.CollisionMesh)
                    {
                        points = block.Block.CollisionMesh.Points;
                        numPoints = block.Block.CollisionMesh.Points.Length;
                    }
                    else
                    {
                        points = block.ControlPoints.Data;
                        numPoints = block.ControlPoints.Count;
                    }

                    for (int pointIdx = 0; pointIdx < numPoints; ++pointIdx)
                    {
                        curPoint = points[pointIdx];
                        MiscMath.UpdateMaximalPoint(ref maxProj, ref maxPoint, ref curDir, ref curPoint);
                    }

                    maxPoint = Xna.Vector3.Transform(maxPoint, block.TransformMatrix);
                }
            }

            return new Xna.Vector2(maxPoint.X, maxPoint.Y);
        }

        /** Removes all selected objects from the selection */
        public void ClearSelectedObjects()
        {
            // Non-persistent objects are destroyed on deselection because AddSelectedObject stores
            // clones of them that nothing else holds.
            CollEd.ClearSelectedObjects();
            foreach (EditableObject obj in SelectedGeneralObjects)
            {
                obj.Unhighlight();

                if (!obj.IsPersistent())
                    obj.Destroy();
            }
            SelectedGeneralObjects.Count = 0;
        }

        /** Sets the current selection */
        public void SetSelectedObjects(EditableObject[] selectedObjects)
        {
            ClearSelectedObjects();

            UndoSystem undoSystem = UndoSystem.GetUndoSystem();

            foreach (EditableObject obj in selectedObjects)
            {
                // Only objects this editor owns are selected here. The collision objects in the
                // same array are handled when the caller passes it to CollEd as well.
                if (this == undoSystem.GetEditorForType(obj.GetType()))
                {
                    SelectObject(obj, ESelectionUpdate.Add);
                }
            }
        }

        /** Selects or deselects the given object, effectively updating the current selection */
        public void SelectObject(EditableObject obj, ESelectionUpdate updateType)
        {
            // Replace always clears the selection. ReplaceIfNotSelected clears it only when the
            // object is not already in the general selection by reference.
            if (ESelectionUpdate.Replace == updateType 
                || (ESelectionUpdate.ReplaceIfNotSelected == updateType
                        && -1 == ArrayHelpers.FindUniqueReference(SelectedGeneralObjects, obj)))
            {
                ClearSelectedObjects();
            }

            IEditor objEditor = UndoSystem.GetUndoSystem().GetEditorForType(obj.GetType());
            // Objects owned by another editor are forwarded to it with the same update type. An
            // object with no registered editor is handled here.
            if (this != objEditor && null != objEditor)
            {
                objEditor.SelectObject(obj, updateType);
            }
            else if (ESelectionUpdate.Remove == updateType)
            {
                ArrayHelpers.RemoveUniqueReference(SelectedGeneralObjects, obj);
            }
            else
            {
                AddSelectedObject(obj);
            }
        }

        /** Adds an item to the selected array */
        private void AddSelectedObject(EditableObject selectedObject)
        {
            for (int i = 0; i < SelectedGeneralObjects.Count; ++i)
            {
                EditableObject curObj = SelectedGeneralObjects[i];
                if (selectedObject.Equals(curObj))
                {
                    // Already selected
                    return;
                }
            }

            EditableObject SelObjClone = selectedObject.IsPersistent() ? selectedObject : EditableObject.Clone(selectedObject, true);
            SelectedGeneralObjects.Add(SelObjClone);
            UpdateSelectedImagesBoxes();
        }

        /// <summary>
        /// Draws a white outline around each selected sprite. Existing polygons are reused, the
        /// list is grown as needed, and Count is trimmed to the number of sprites.
        /// </summary>
        public void UpdateSelectedImagesBoxes()
        {
            if (null == SelectedImagesBoxes)
                SelectedImagesBoxes = new PolygonListControlProxy(MainScene, "SelectedImagesBoxes");
            if (null == SelectedImagesBoxes.Polygons)
                SelectedImagesBoxes.Polygons = new DynamicArray<RenderPolygon>(32);
            SelectedImagesBoxes.SetColor(Xna.Color.White);

            int count = 0;
            foreach (EditableObject obj in SelectedGeneralObjects)
            {
                EditableSprite2DAnimating editImage = obj as EditableSprite2DAnimating;
                if (null == editImage)
                    continue;

                if (SelectedImagesBoxes.Polygons.Count <= count)
                    SelectedImagesBoxes.Polygons.Count = count + 1;
                if (null == SelectedImagesBoxes.Polygons[count])
                    SelectedImagesBoxes.Polygons[count] = new RenderPolygon(4);

                RenderPolygon poly = SelectedImagesBoxes.Polygons[count];
                poly.DefaultVertexColor = Xna.Color.White;
                poly.Count = 0;

                // The box is centred on Location, with XAxis scaled by half the width and its
                // perpendicular scaled by half the height. Location (10, 5), XAxis (1, 0) and Size
                // (4, 2) give corners (8, 4), (12, 4), (12, 6) and (8, 6).
                Xna.Vector2 widthAxis = editImage.Sprite.Location;
                Xna.Vector2 XOffset = editImage.Sprite.XAxis * 0.5f * editImage.Sprite.Size.X;
                Xna.Vector2 YOffset = new Xna.Vector2(-editImage.Sprite.XAxis.Y, editImage.Sprite.XAxis.X) * 0.5f * editImage.Sprite.Size.Y;
                poly.AddPoint(widthAxis - XOffset - YOffset);
                poly.AddPoint(widthAxis + XOffset - YOffset);
                poly.AddPoint(widthAxis + XOffset + YOffset);
                poly.AddPoint(widthAxis - XOffset + YOffset);
                poly.bClosed = true;
                ++count;
            }
            SelectedImagesBoxes.Polygons.Count = count;

            SelectedImagesBoxes.bVisible = true;
        }


        /// <summary>
        /// Any create, delete or edit notification marks the editor dirty until the next
        /// non-autosave save or a new level.
        /// </summary>
        public void NotifyCreated(EditableObject obj)
        {
            bDirty = true;
        }
        public void NotifyDeleted(EditableObject obj)
        {
            // A deleted object is also removed from the general selection, so it is not touched
            // again by later selection operations.
            ArrayHelpers.RemoveUniqueReference(SelectedGeneralObjects, obj);

            bDirty = true;
        }
        public void NotifyEdited(EditableObject obj)
        {
            bDirty = true;
        }

        public bool IsDirty()
        {
            // Unsaved changes in either this editor or the collision editor count.
            return this.bDirty || (this.CollEd!=null && this.CollEd.IsDirty());
        }

        private void SetSpritesVisibility( bool bVisible )
        {
            //Changing the sprites' visibility for performance in certain edit targets

            Type CompType;
            // Walks every registered undo-system entry and changes only those whose exact type is
            // EditableSprite2DAnimating.
            foreach( DictionaryEntry Entry in UndoSystem.GetUndoSystem() )
            {
                CompType = Entry.Value.GetType();
                if( typeof(EditableSprite2DAnimating) == CompType )
                {
                    ((EditableSprite2DAnimating)Entry.Value).Sprite.bVisible = bVisible;
                }
            }
        }

        private void GetSpawnPointsAtLocation<T>(Xna.Vector3 loc3D, DynamicArray<T> spawnPoints, DynamicArray<EditableObject> outObjs) where T : Inversion2D.SpawnPoint
        {
            foreach (T SP in spawnPoints)
            {
                // Hit testing uses the bounding box of the spawn point's display skeleton. A hit
                // adds the wrapper registered under its guid.
                Xna.BoundingBox BB = SP.GetDisplaySkeleton().ComputeMaximalBoundingBox();
                Xna.ContainmentType Containment = BB.Contains(loc3D);
                bool bIsInside = Xna.ContainmentType.Contains == Containment;
                if (bIsInside)
                {
                    outObjs.Add(UndoSystem.GetUndoSystem().GetObject(SP.GetGuid()));
                }
            }
        }

        private void GetScriptableObjectsAtLocation<T,EditT>(Xna.Vector3 loc3D, DynamicArray<T> searchArray, DynamicArray<EditableObject> outObjs) 
            where T : Inversion2D.ScriptableObject 
            where EditT : EditableObject
        {
            foreach (T obj in searchArray)
            {
                // Hit testing uses the wrapper's own bounding box, and the registered object must
                // be of type EditT or the cast throws.
                EditT editObj = (EditT)UndoSystem.GetUndoSystem().GetObject(obj.GetGuid());
                Xna.BoundingBox BB = editObj.GetBoundingBox();
                Xna.ContainmentType Containment = BB.Contains(loc3D);
                bool bIsInside = Xna.ContainmentType.Contains == Containment;

                if (bIsInside)
                {
                    outObjs.Add(editObj);
                }
            }
        }

        private void GetExitPointsAtLocation(Xna.Vector3 loc3D,
                                                DynamicArray<Inversion2D.ExitPoint> exitPoints,
                                                DynamicArray<EditableObject> outObjs)
        {
            GetScriptableObjectsAtLocation<Inversion2D.ExitPoint, EditableExitPoint>(loc3D, exitPoints, outObjs);
        }

        private void GetPickupSpawnPointsAtLocation(Xna.Vector3 loc3D,
                                                DynamicArray<Inversion2D.PickupSpawnPoint> spawnPoints,
                                                DynamicArray<EditableObject> outObjs)
        {
            GetScriptableObjectsAtLocation<PickupSpawnPoint, EditablePickupSpawnPoint>(loc3D, spawnPoints, outObjs);
        }

        private void GetEntitiesAtLocation(Xna.Vector3 loc3D, 
            DynamicArray<Inversion2D.IEntity> entities, 
            DynamicArray<EditableObject> outObjs)
		{
            
            foreach (Inversion2D.IEntity ent in entities)
            {
                // Entities are tested with their own bounding box, and a hit adds the wrapper
                // registered under the entity's guid.
                Xna.BoundingBox BB = ent.GetBoundingBox();
                Xna.ContainmentType Containment = BB.Contains(loc3D);
                bool bIsInside = Xna.ContainmentType.Contains == Containment;

                if (bIsInside)
                {
                    outObjs.Add(UndoSystem.GetUndoSystem().GetObject( ent.GetGuid() ) );
                }
            }
		}

        /// <summary>
        /// Cycles through the objects stacked under a point. With 3 hits and index 1 selected,
        /// indices 2, 0 and 1 are tried in turn, and the first unselected one is returned. With
        /// none selected the search starts at 0, and with all selected it falls back to 0.
        /// Non-persistent hits that are not returned are destroyed.
        /// </summary>
        public EditableObject GetNextObjectAtLocation(Xna.Vector2 location)
        {
            DynamicArray<EditableObject> objects = GetObjectsAtLocation(location);
            if (0 == objects.Count)
                return null;

            int selectedIndex = -1;
            // The last selected hit in the list is the one the cycle continues from.
            for (int i = objects.Count - 1; i >= 0; --i)
            {
                if (IsSelected(objects[i]))
                {
                    selectedIndex = i;
                    break;
                }
            }

            int nextIndex = 0;
            for (int i = 1; i <= objects.Count; ++i)
            {
                int curIndex = (selectedIndex + i) % objects.Count;
                if (!IsSelected(objects[curIndex]))
                {
                    nextIndex = curIndex;
                    break;
                }
            }

            for (int i = 0; i < objects.Count; ++i)
            {
                if (i != nextIndex && !objects[i].IsPersistent())
                    objects[i].Destroy();
            }

            return objects[nextIndex];
        }

        /// <summary>
        /// Prefers the first hit that is already selected, otherwise the first hit. Non-persistent
        /// hits that are not returned are destroyed.
        /// </summary>
        public EditableObject GetFirstObjectAtLocation(Xna.Vector2 location)
        {
            DynamicArray<EditableObject> objects = GetObjectsAtLocation(location);
            if (0 == objects.Count)
                return null;

            EditableObject firstAtPoint = objects[0];
            for (int i = 0; i < objects.Count; ++i)
            {
                if (IsSelected(objects[i]))
                {
                    firstAtPoint = objects[i];
                    break;
                }
            }

            for (int i = 0; i < objects.Count; ++i)
            {
                if (firstAtPoint != objects[i] && !objects[i].IsPersistent())
                    objects[i].Destroy();
            }

            return firstAtPoint;
        }

        /// <summary>
        /// Returns null without an arena. Collision hits come first unless the target is Prefabs,
        /// and the UVs target stops there. Spawn, AI spawn, exit, pickup spawn, nav point, entity
        /// and pickup hits follow, and sprites are appended last only in the Images target.
        /// </summary>
        public DynamicArray<EditableObject> GetObjectsAtLocation(Xna.Vector2 location)
        {
            if (null == CurrentArena)
                return null;

            DynamicArray<EditableObject> results = new DynamicArray<EditableObject>();

            if (EEditTarget.Prefabs != GetEditTarget())
                CollEd.GetObjectsAtLocation(location, results);

            if (EEditTarget.UVs == GetEditTarget())
                return results;

            Xna.Vector3 loc3D = new Xna.Vector3(location, 0);
            GetSpawnPointsAtLocation(loc3D, CurrentArena.SpawnPoints, results);
            GetSpawnPointsAtLocation(loc3D, CurrentArena.AISpawnPoints, results);
            GetExitPointsAtLocation(loc3D, CurrentArena.ExitPoints, results);
            GetPickupSpawnPointsAtLocation(loc3D, CurrentArena.PickupSpawnPoints, results);
            GetScriptableObjectsAtLocation<NavPoint, EditableNavPoint>(loc3D, CurrentArena.NavPoints, results);
            GetEntitiesAtLocation(loc3D, CurrentArena.Entities, results);
            
            foreach (Pickup Pickup in CurrentArena.Pickups)
            {
                // Pickups are tested with a box of their sprite template's size centred on the
                // transform's translation.
                Xna.Vector3 Sizes = 0.5f * new Xna.Vector3(Pickup.SpriteTemplate.Size, 0);
                Xna.BoundingBox Bounds = new Xna.BoundingBox(Pickup.TransformMatrix.Translation - Sizes, Pickup.TransformMatrix.Translation + Sizes);
                Xna.ContainmentType containment = Bounds.Contains(loc3D);
                bool bIsInside = Xna.ContainmentType.Contains == containment;
                if (bIsInside)
                {
                    results.Add(UndoSystem.GetUndoSystem().GetObject(Pickup.PickupGuid));
                }
            }

            if (EEditTarget.Images == GetEditTarget())
            {
                DynamicArray<EditableSprite2DAnimating> unsortedSpriteResults = new DynamicArray<EditableSprite2DAnimating>();
                for(int i=0; i<CurrentArena.Sprites.Count; ++i)
                {
                    Sprite2DAnimating sprite = CurrentArena.Sprites[i];

                    //local coordinate system of the sprite
                    Xna.Vector2 xAxis = sprite.XAxis;
                    // The point is expressed in the sprite's own axes. A sprite at (10, 5) with
                    // XAxis (0, 1) turns point (10, 6) into offset (0, 1) and local (1, 0), which
                    // falls inside a half-size of (2, 1).
                    Xna.Vector2 yAxis = new Xna.Vector2(-xAxis.Y, xAxis.X);

                    //location in local coordinate system
                    Xna.Vector2 local2DLoc = new Xna.Vector2(loc3D.X, loc3D.Y) - sprite.Location;
                    local2DLoc = new Xna.Vector2(Xna.Vector2.Dot(local2DLoc, xAxis), Xna.Vector2.Dot(local2DLoc, yAxis));

                    Xna.Vector3 halfSize = 0.5f * new Xna.Vector3(sprite.Size, 0);
                    // Absolute values keep the box's minimum below its maximum when a sprite's
                    // size is negative.
                    halfSize.X = System.Math.Abs(halfSize.X);
                    halfSize.Y = System.Math.Abs(halfSize.Y);
                    Xna.BoundingBox Bounds = new Xna.BoundingBox(-halfSize, halfSize);
                    Xna.ContainmentType containment = Bounds.Contains(new Xna.Vector3(local2DLoc, 0));
                    bool bIsInside = Xna.ContainmentType.Contains == containment;
                    if (bIsInside)
                    {
                        EditableSprite2DAnimating editableImage = (EditableSprite2DAnimating)UndoSystem.GetUndoSystem().GetObject(sprite.SpriteGuid);
                        unsortedSpriteResults.Add(editableImage);
                    }
                }

                // Sprite hits are ordered with EditableSpriteReverseSorter before being appended
                // after all other hits.
                GameWork.Sort.Sort<EditableSprite2DAnimating>.BubbleSort(unsortedSpriteResults, new EditableSpriteReverseSorter());

                foreach (EditableSprite2DAnimating spriteResult in unsortedSpriteResults)
                    results.Add(spriteResult);
            }

            return results;
        }

        public bool IsSelected(EditableObject obj)
        {
            foreach (EditableObject curObj in SelectedGeneralObjects)
            {
                if (curObj.Equals(obj))
                    return true;
            }

            // The general selection is checked with Equals first, and then the collision editor's
            // selection.
            return CollEd.IsSelected(obj);
        }

        public void DeleteCurrent()
		{ 
			if (null == CurrentArena)
				return;

            // Collision objects are deleted first. The general objects are recorded in one Delete
            // transaction, then each is notified and destroyed, and the general selection ends
            // empty.
            CollEd.DeleteCurrent();

            if (SelectedGeneralObjects.Count > 0)
			{
				bDirty = true;

				Transaction Trans = new Transaction( ETransactionType.Delete );
				Trans.Delete( SelectedGeneralObjects.Data, SelectedGeneralObjects.Count );
				UndoSystem.GetUndoSystem().AddTransaction( Trans );

                foreach (EditableObject obj in SelectedGeneralObjects)
                {
                    obj.OnDelete();
                    obj.Destroy();
                }
			}
            SelectedGeneralObjects.Count = 0;
		}

        public bool TranslateSelection(Xna.Vector2 translation)
        {
            if (null == CurrentArena)
                return false;

            // In the UVs target only texture coordinates move. Otherwise collision objects move
            // first, and a failure there stops the general objects from moving.
            if (EEditTarget.UVs == GetEditTarget())
            {
                return CollEd.TranslateUVs(translation);
            }

            if (!CollEd.TranslateSelection(translation))
            {
                return false;
            }

            foreach (EditableObject obj in SelectedGeneralObjects)
            {
                // The loop stops at the first object that refuses the move and returns false,
                // leaving earlier objects already moved.
                if (!obj.Translate(translation))
                    return false;

                bDirty = true;
            }

            return true;
        }

        public bool RotateSelection(Xna.Vector2 pivot, float angle)
        {
            if (null == CurrentArena)
                return false;

            if (!CollEd.RotateSelection(pivot, angle))
            {
                return false;
            }
            Xna.Vector3 pivot3 = new Xna.Vector3(pivot, 0f);
            // With XNA row vectors this moves the pivot to the origin, rotates, and moves back.
            // Pivot (1, 0) and 90 degrees take (2, 0) to (1, 0), then (0, 1), then (1, 1).
            Xna.Matrix transform = Xna.Matrix.CreateTranslation(-pivot3) * Xna.Matrix.CreateRotationZ(angle) * Xna.Matrix.CreateTranslation(pivot3);

            foreach (EditableObject obj in SelectedGeneralObjects)
            {
                if (!obj.Transform(transform))
                    return false;

                bDirty = true;
            }

            return true;
        }

        /// <summary>
        /// Wraps the point, records a Create transaction, destroys the wrapper if it is not
        /// persistent, and only then adds the data to the arena. The AddExitPoint, AddPortal,
        /// AddPickup, AddPickupSpawnPoint, AddNavPoint, AddEntity and AddSprite methods below
        /// follow the same steps.
        /// </summary>
        public void AddSpawnPoint(SpawnPoint spawnPoint)
        {
            if (null == CurrentArena)
                return;

            this.bDirty = true;

            // AI spawn points need the AI wrapper and go into the arena's separate AI list.
            bool bIsAISpawnPoint = TypeHelpers.TypeCanCastTo(spawnPoint.GetType(), typeof(AISpawnPoint));

            EditableSpawnPoint editSpawnPoint;

            if (bIsAISpawnPoint)
                editSpawnPoint = new EditableAISpawnPoint(CurrentArena, (AISpawnPoint)spawnPoint);
            else editSpawnPoint = new EditableSpawnPoint(CurrentArena, spawnPoint);

            Transaction trans = new Transaction(ETransactionType.Create);
            trans.BeginEdit(editSpawnPoint);
            trans.Create(editSpawnPoint);
            UndoSystem.GetUndoSystem().AddTransaction(trans);

            if (!editSpawnPoint.IsPersistent())
            {
                editSpawnPoint.Destroy();
            }

            if (bIsAISpawnPoint)
                CurrentArena.AddAISpawnPoint( (AISpawnPoint)spawnPoint);
            else
                CurrentArena.AddSpawnPoint(spawnPoint);

        }

        public void AddExitPoint(ExitPoint exitPoint)
        {
            if (null == CurrentArena)
                return;

            this.bDirty = true;

            // The exit point is wrapped and recorded as created before it joins the arena's exit
            // point list.
            EditableExitPoint editExitPoint = new EditableExitPoint(CurrentArena, exitPoint);
            
            Transaction trans = new Transaction(ETransactionType.Create);
            trans.BeginEdit(editExitPoint);
            trans.Create(editExitPoint);
            UndoSystem.GetUndoSystem().AddTransaction(trans);

            if (!editExitPoint.IsPersistent())
            {
                editExitPoint.Destroy();
            }

            CurrentArena.AddExitPoint(exitPoint);
        }

        public void AddPortal(Portal Portal)
        {
            if (null == CurrentArena)
                return;

            this.bDirty = true;

            // Portals are stored in the arena's entity list, which PopulateEntities and
            // GetEntitiesAtLocation also read.
            EditablePortal editPortal = new EditablePortal(CurrentArena, Portal);

            Transaction trans = new Transaction(ETransactionType.Create);
            trans.BeginEdit(editPortal);
            trans.Create(editPortal);
            UndoSystem.GetUndoSystem().AddTransaction(trans);

            if (!editPortal.IsPersistent())
            {
                editPortal.Destroy();
            }

            CurrentArena.AddEntity(Portal);
            
        }

        public void AddPickup(Pickup pickup)
        {
            if (null == CurrentArena)
                return;

            this.bDirty = true;

            // The pickup is recorded as created and then added to the arena with a null second
            // argument.
            EditablePickup editPickup = new EditablePickup(CurrentArena, pickup);

            Transaction trans = new Transaction(ETransactionType.Create);
            trans.BeginEdit(editPickup);
            trans.Create(editPickup);
            UndoSystem.GetUndoSystem().AddTransaction(trans);

            if (!editPickup.IsPersistent())
            {
                editPickup.Destroy();
            }

            CurrentArena.AddPickup(pickup, null);
        }

        public void AddPickupSpawnPoint(PickupSpawnPoint psp)
        {
            if (null == CurrentArena)
                return;

            this.bDirty = true;

            // The pickup spawn point is recorded as created before it joins the arena's pickup
            // spawn point list.
            EditablePickupSpawnPoint editPickupSpawnPoint = new EditablePickupSpawnPoint(CurrentArena, psp);

            Transaction trans = new Transaction(ETransactionType.Create);
            trans.BeginEdit(editPickupSpawnPoint);
            trans.Create(editPickupSpawnPoint);
            UndoSystem.GetUndoSystem().AddTransaction(trans);

            if (!editPickupSpawnPoint.IsPersistent())
            {
                editPickupSpawnPoint.Destroy();
            }

            CurrentArena.AddPickupSpawnPoint(psp);
        }

        public void AddNavPoint(NavPoint psp)
        {
            if (null == CurrentArena)
                return;

            this.bDirty = true;

            // The nav point is recorded as created before it joins the arena's nav point list.
            EditableNavPoint editNavPoint = new EditableNavPoint(CurrentArena, psp);

            Transaction trans = new Transaction(ETransactionType.Create);
            trans.BeginEdit(editNavPoint);
            trans.Create(editNavPoint);
            UndoSystem.GetUndoSystem().AddTransaction(trans);

            if (!editNavPoint.IsPersistent())
            {
                editNavPoint.Destroy();
            }

            CurrentArena.AddNavPoint(psp);
        }

        /// <summary>
        /// Takes an already built wrapper, as DropNewFoliageInstance supplies, and adds its entity
        /// to the arena after recording it.
        /// </summary>
        public void AddEntity(EditableEntity editEnt)
        {
            if (null == CurrentArena)
                return;

            this.bDirty = true;

            Transaction trans = new Transaction(ETransactionType.Create);
            trans.BeginEdit(editEnt);
            trans.Create(editEnt);
            UndoSystem.GetUndoSystem().AddTransaction(trans);

            if (!editEnt.IsPersistent())
            {
                editEnt.Destroy();
            }

            CurrentArena.AddEntity(editEnt.GetEntity());
        }

        public void SetSelectedSpawnPointAsInitialSpawnPoint()
        {
            // Needs exactly one selected spawn point. AI spawn points also pass this check because
            // they cast to EditableSpawnPoint.
            if (SelectedGeneralObjects.Count != 1 ||
                !TypeHelpers.TypeCanCastTo(SelectedGeneralObjects[0].GetType(), typeof(EditableSpawnPoint)))
            {
                MessageBox.Show("An object that is not a spawn point is selected. Aborting settings of initial spawn point.");
                return;
            }

            EditableSpawnPoint SelectedSpawnPoint = (EditableSpawnPoint)SelectedGeneralObjects[0];
            if (SelectedSpawnPoint.SpawnPoint == CurrentArena.InitialSpawnPoint)
                return; //already the initial spawn point

            Transaction trans = new Transaction(ETransactionType.Edit );

            EditableObject[] transObjs;
            // The previous initial spawn point is included in the same transaction, so a single
            // undo restores both flags.
            if (null != CurrentArena.InitialSpawnPoint)
            {
                transObjs = new EditableObject[2];
                transObjs[1] = UndoSystem.GetUndoSystem().GetObject(CurrentArena.InitialSpawnPoint.GetGuid());
            }
            else
            {
                transObjs = new EditableObject[1];
            }
            transObjs[0] = SelectedSpawnPoint;

            trans.BeginEdit(transObjs, transObjs.Length);

            if (transObjs.Length > 1)
            {
                EditableSpawnPoint prevInitialSpawnPoint = (EditableSpawnPoint)transObjs[1];
                prevInitialSpawnPoint.bIsInitial = false;
                prevInitialSpawnPoint.Update();
            }

            SelectedSpawnPoint.bIsInitial = true;
            SelectedSpawnPoint.Update();

            trans.FinishEdit(transObjs, transObjs.Length);

            UndoSystem.GetUndoSystem().AddTransaction(trans);
        }

        public void AddSprite(GameSprite sprite)
        {
            if (null == CurrentArena)
                return;

            this.bDirty = true;

            EditableSprite2DAnimating editSprite = new EditableSprite2DAnimating(CurrentArena, sprite);

            // When the texture is available, the sprite's height is scaled to match it. A 256x128
            // texture gives an aspect of 0.5, so an x scale of 4 yields a y scale of 2.
            Microsoft.Xna.Framework.Graphics.Texture2D texture = ContentStreamer.GetContent<Microsoft.Xna.Framework.Graphics.Texture2D>(sprite.TextureName, EContentType.Texture, false);
            if (null != texture)
            {
                float aspectRatio = (float)texture.Height / (float)(texture.Width);
                float xScale = editSprite.TransformMatrix.Right.Length();
                float yScale = xScale * aspectRatio;

                Xna.Matrix xform = editSprite.GetTransform();

                xform.Up = Xna.Vector3.Normalize(xform.Up) * yScale;
                editSprite.SetTransform(xform);
            }

            Transaction trans = new Transaction(ETransactionType.Create);
            trans.BeginEdit(editSprite);
            trans.Create(editSprite);
            UndoSystem.GetUndoSystem().AddTransaction(trans);

            if (!editSprite.IsPersistent())
            {
                editSprite.Destroy();
            }

            CurrentArena.AddSprite(sprite);
        }

        public void EditArenaProperties()
        {
            ReflectionBasedEditingForm form = new ReflectionBasedEditingForm();
            // Edits the singleton's arena property wrapper, which OnNewLevel rebuilt for the
            // current arena.
            form.Init( TheEditor.ArenaProperties, "", typeof(EditableArenaProperties) );
            CenterDialogOnCursor(form);
            form.Show();
        }

        public void EditArenaLayers()
        {
            ReflectionBasedEditingForm form = new ReflectionBasedEditingForm();
            form.Init(TheEditor.Layers, "", typeof(EditableArenaLayers));
            // Applying the form pushes the edited layers into the current arena through
            // SetSceneLayers.
            form.OnApply = TheEditor.CurrentArena.SetSceneLayers;
            CenterDialogOnCursor(form);
            form.Show();
        }

        public void EditSelectedItemProperties()
        {
            ReflectionBasedEditingForm form = new ReflectionBasedEditingForm();
            // Edits the first general object, so a selection must exist.
            form.Init(this.SelectedGeneralObjects[0], "", SelectedGeneralObjects[0].GetType());
            CenterDialogOnCursor(form);
            form.Show();
        }

        /// <summary>
        /// Moves each selected sprite by the given number of layers inside an edit transaction and
        /// does nothing when no transaction could begin.
        /// </summary>
        public void IncrementLayerForSelectedSprites( int incrementAmount )
        {
            if (!BeginEditTransaction())
                return;
            
            foreach (EditableObject obj in SelectedGeneralObjects)
            {
                if (TypeHelpers.TypeCanCastTo(obj.GetType(), typeof(EditableSprite2DAnimating)))
                {
                    Sprite2DAnimating sprite = ((EditableSprite2DAnimating)obj).Sprite;

                    // uint plus int is computed as long, so the value can be clamped before the
                    // cast back: layer 0 minus 1 gives 0, and 255 plus 1 gives 255.
                    sprite.Layer = (uint)System.Math.Max(0L, System.Math.Min(255L, sprite.Layer + incrementAmount));
                }
            }

            FinishEditTransaction();
        }

        public void SetRenderPassesOnSelectedSprites(RenderCamera.ERenderPass passes, bool bEnable)
        {
            if (!BeginEditTransaction())
                return;

            foreach (EditableObject obj in SelectedGeneralObjects)
            {
                if (TypeHelpers.TypeCanCastTo(obj.GetType(), typeof(EditableSprite2DAnimating)))
                {
                    Sprite2DAnimating sprite = ((EditableSprite2DAnimating)obj).Sprite;

                    // Enabling ORs the passes into the sprite's flags, and disabling clears only
                    // those bits.
                    if(bEnable)
                        sprite.RenderPasses |= passes;
                    else sprite.RenderPasses &= ~passes;
                }
            }

            FinishEditTransaction();
        }

        /// <summary>
        /// Uses an inclusive transaction so collision and general objects are flipped together. In
        /// local space the flip multiplies on the left, mirroring the object's own axes in place.
        /// In world space it multiplies on the right, mirroring about the world axis through the
        /// origin: an X flip moves translation (3, 2) to (-3, 2).
        /// </summary>
        public void FlipSelectedObjects (EAxis flipAxis)
        {
            Xna.Matrix flipMat = Xna.Matrix.Identity;
            
            if (EAxis.X_Axis == flipAxis)
                flipMat.M11 = -1f;
            else flipMat.M22 = -1f;

            if (!BeginInclusiveEditTransaction())
                return;

            bool bInLocalSpace = ViewportForm.arenaEditorViewportControl1.bToolInLocalSpace;

            DynamicArray<EditableObject> objects = GetTransactionObjects();
            foreach (EditableObject obj in objects)
            {
                Xna.Matrix initialXform = obj.GetTransform();
                Xna.Matrix newXform;

                if (bInLocalSpace)
                {
                    newXform = flipMat * initialXform;
                }
                else
                {
                    newXform = initialXform * flipMat;
                }

                obj.SetTransform(newXform);
            }

            FinishInclusiveEditTransaction();
        }

        public void OpenMakeSquishyDialog()
        {
            // Opens a reflection form with starting values of 0.015 squishiness and radius 5. The
            // values are applied only when the form closes with OK or Yes.
            EditableSquishParams Params = new EditableSquishParams();
            Params.Squishiness = 0.015f;
            Params.SquishRadius = 5f;

            ReflectionBasedEditingForm editForm = new ReflectionBasedEditingForm();
            editForm.Init(Params, "", Params.GetType());
            CenterDialogOnCursor(editForm);
            editForm.Show();
            editForm.FormClosed += new FormClosedEventHandler(OnMakeSquishyFormClosed);
        }

        private void OnMakeSquishyFormClosed(object obj, FormClosedEventArgs args)
        {
            ReflectionBasedEditingForm reflForm = (ReflectionBasedEditingForm)obj;
            if (reflForm.OKButton.DialogResult != DialogResult.OK && reflForm.OKButton.DialogResult != DialogResult.Yes)
                return;

            EditableSquishParams editSquishParams  = (EditableSquishParams)reflForm.GetEditObjects()[0];
            MakeSquishy(editSquishParams.Squishiness, editSquishParams.SquishRadius);
        }

        /// <summary>
        /// The reflection form exposes its [Editable] fields for input, and OnMakeSquishyFormClosed
        /// reads them back.
        /// </summary>
        private class EditableSquishParams : DummyEditableObject
        {
            [Editable]
            public float Squishiness = 0f;
            [Editable]
            public float SquishRadius = 0f;
        }

        public void MakeSquishy( float squishiness, float radius)
        {
            // Applies to both collision blocks and sprites in the combined selection, calling
            // Update on every selected object inside one edit transaction.
            BeginEditTransaction();
            DynamicArray<EditableObject> objects = GetSelectedObjects();
            foreach (EditableObject obj in objects)
            {
                EditableCollisionBlock editBlock = obj as EditableCollisionBlock;
                if (null != editBlock)
                    MakeBlockSquishy(editBlock, squishiness, radius);
                EditableSprite2DAnimating editSprite = obj as EditableSprite2DAnimating;
                if (null != editSprite)
                    SetSquishyMaterial( ref editSprite.Sprite.Material, squishiness, radius );
                obj.Update();
            }
            FinishEditTransaction();
        }

        private void MakeBlockSquishy( EditableCollisionBlock block, float squishiness, float squishRadius)
        {
            // Gives the block a squishy material, shader, technique, a single "squishy" tag and a
            // 0.35 visual extrusion. Sprites attached to the block receive the same material
            // settings.
            if (null == block.Material.MainMaterial)
                block.Material.MainMaterial = new GameWork.Graphics.Material();

            block.ShaderName = "Squishy.fx";
            block.RenderTechniqueName = "TransparentTechnique";
            if (!block.HasTag("squishy"))
            {
                block.AddTag("squishy");
            }
            block.VisualExtrusion = 0.35f;

            block.Squishiness = squishiness;
            SetSquishyMaterial(ref block.Material.MainMaterial, squishiness, squishRadius);

            DynamicArray<ScriptableObject.Attachment> Attachments = block.Block.Attachments;
            if (null != Attachments)
            {
                for (int AttachmentIdx = 0; AttachmentIdx < Attachments.Count; ++AttachmentIdx)
                {
                    SpriteObject SpriteObj = Attachments[AttachmentIdx].Attached as SpriteObject;
                    if( null != SpriteObj )
                        SetSquishyMaterial(ref SpriteObj.Sprite.Material, squishiness, squishRadius);
                }
            }
        }

        private void SetSquishyMaterial(ref GameWork.Graphics.Material mat, float squishiness, float radius)
        {
            if (null == mat)
                mat = new GameWork.Graphics.Material();
            mat.Effect = "Squishy.fx";
            mat.Technique = "TransparentTechnique";
            mat.SetFloatParameter("Squishiness", squishiness);
            // The shader gets the radius as a reciprocal, so radius 5 is stored as 0.2. A zero
            // radius removes the parameter instead of dividing by zero.
            if (0f != radius)
                mat.SetFloatParameter("InvSquishRadius", 1f / radius);
            else mat.RemoveFloatParameter("InvSquishRadius");
        }

        private void OpenObjectAttachmentDialog()
        {
            BlockSelectionObject selectionObj = new BlockSelectionObject();

            ReflectionBasedEditingForm editForm = new ReflectionBasedEditingForm();
            editForm.Init(selectionObj, "", selectionObj.GetType());
            // The current selection travels in the form's Tag and is then cleared, so the user can
            // pick the target block in the form.
            editForm.Tag = GetSelectedObjects();
            ClearSelectedObjects();
            CenterDialogOnCursor(editForm);
            editForm.Show();
            editForm.FormClosed += new FormClosedEventHandler(OnAttachObjectsClosed);
        }

        private void OnAttachObjectsClosed(object obj, FormClosedEventArgs args)
        {
            ReflectionBasedEditingForm reflForm = (ReflectionBasedEditingForm)obj;
            if (reflForm.OKButton.DialogResult != DialogResult.OK && reflForm.OKButton.DialogResult != DialogResult.Yes)
                return;

            DynamicArray<EditableObject> editorObjects = reflForm.GetEditObjects();
            if (editorObjects.Count < 1)
                return;

            BlockSelectionObject editorBlockSelectObj = (BlockSelectionObject)editorObjects[0];
            object blockEditObj = UndoSystem.GetUndoSystem().GetObject(editorBlockSelectObj.BlockGuid);
            editorBlockSelectObj.Destroy();
            // The block is looked up through the guid chosen in the form. The temporary selection
            // object is destroyed whether or not a block was found.
            if (null != blockEditObj)
                AttachSelectionToBlock((EditableCollisionBlock)blockEditObj, (DynamicArray<EditableObject>)reflForm.Tag); // the selection travels in the form's Tag because the editing form cannot hold an array of objects
        }

        private void AttachSelectionToBlock(EditableCollisionBlock blockToAttachTo, DynamicArray<EditableObject> selectedObjects)
        {
            ClearSelectedObjects(); //this order of events is to fix a really obscure bug
            // The stored selection is restored in both editors, and the target block is added to
            // CollEd's selection, so the edit transaction covers the block and every attached
            // object. The block itself is skipped in the loop.
            selectedObjects.Trim();
            SetSelectedObjects(selectedObjects.Data);
            CollEd.SetSelectedObjects(selectedObjects.Data);
            CollEd.SelectBlock(blockToAttachTo, ESelectionUpdate.Add);
            BeginEditTransaction();
            foreach (EditableObject obj in selectedObjects)
            {
                if (obj == blockToAttachTo)
                    continue;

				EditableCollisionBlock EditBlock = obj as EditableCollisionBlock;
				if (null != EditBlock)
					AttachBlockToBlock(EditBlock, blockToAttachTo);

				EditableSprite2DAnimating EditSprite = obj as EditableSprite2DAnimating;
				if( null != EditSprite )
					AttachSpriteToBlock( EditSprite, blockToAttachTo );

				blockToAttachTo.Update();
            }
            FinishEditTransaction();
            SelectObject(blockToAttachTo, ESelectionUpdate.Replace);
        }

        private void AttachBlockToBlock(EditableCollisionBlock attachedBlock, EditableCollisionBlock baseBlock)
        {
            // A block that would attach to one of its own descendants is refused with a message.
            // An existing attachment is removed before the new one is made.
            if (baseBlock.Block.IsAttachedTo(attachedBlock.Block, true))
            {
                MessageBox.Show("Attaching Block A to Block B when Block B is already attached to Block A would create a circular dependency. Ignoring");
                return;
            }

            if (attachedBlock.Block.IsAttachedToAny())
                attachedBlock.Block.Detach();
            baseBlock.AttachObject(attachedBlock.Block);
            attachedBlock.Refresh();
        }

        /// <summary>
        /// Keeps at most one SpriteComponent per sprite guid. The component is removed from the
        /// sprite's previous base block, reused if the new block already has one, and otherwise
        /// created. Its local transform is the sprite's world transform times the block's inverse
        /// transform.
        /// </summary>
        private void AttachSpriteToBlock(EditableSprite2DAnimating sprite, EditableCollisionBlock baseBlock)
        {
            if (null == baseBlock.Components)
                baseBlock.Components = new DynamicArray<ScriptableComponent>();

            if (Guid.Empty != sprite.BaseBlockGuid && baseBlock.GetEditingGuid() != sprite.BaseBlockGuid)
            {
                EditableCollisionBlock spriteBaseBlock = (EditableCollisionBlock)UndoSystem.GetUndoSystem().GetObject(sprite.BaseBlockGuid);
                if (null != spriteBaseBlock)
                {
                    for (int i = 0; i < spriteBaseBlock.Components.Count; ++i)
                    {
                        ScriptableComponent comp = spriteBaseBlock.Components[i];
                        if (comp is SpriteComponent && ((SpriteComponent)comp).SpriteGuid == sprite.GetEditingGuid())
                        {
                            spriteBaseBlock.Components.Remove(i);
                            break;
                        }
                    }
                }
            }

            bool bInsertNew = false;
            SpriteComponent spriteComp = null;
            for (int i = 0; i < baseBlock.Components.Count; ++i)
            {
                ScriptableComponent comp = baseBlock.Components[i];
                if (comp is SpriteComponent && ((SpriteComponent)comp).SpriteGuid == sprite.GetEditingGuid())
                {
                    spriteComp = (SpriteComponent)comp;
                    break;
                }
            }

            if (null == spriteComp)
            {
                bInsertNew = true;
                spriteComp = new SpriteComponent();

                spriteComp.Sprite = sprite.Sprite;
                spriteComp.SpriteGuid = sprite.GetEditingGuid();
            }

            sprite.BaseBlockGuid = baseBlock.GetEditingGuid();

            // The world transform is rebuilt from the sprite's XAxis, its perpendicular and its
            // Location.
            Xna.Vector3 right3 = new Xna.Vector3(sprite.Sprite.XAxis, 0f);
            Xna.Matrix absoluteXForm = Xna.Matrix.Identity;
            absoluteXForm.Right = right3;
            absoluteXForm.Up = new Xna.Vector3(-right3.Y, right3.X, 0f);
            absoluteXForm.Translation = new Xna.Vector3(sprite.Sprite.Location, 0f);

            spriteComp.LocalTransform = absoluteXForm * baseBlock.InvTransformMatrix;
            spriteComp.Sprite = sprite.Sprite;

            if (bInsertNew)
                baseBlock.Components.Add(spriteComp);
        }

        /// <summary>
        /// Edges are reoriented to counter-clockwise order of their block before placement. Spacing
        /// carries from one edge to the next through distToFoliage. Whole blocks start with a fresh
        /// random distance of their own.
        /// </summary>
        public void AutoPopulateSelectedObjectsWithFoliage()
        {
            DynamicArray<EditableObject> objects = GetSelectedObjects();
            
            //basically, choose uniformly from [min, max] to determine how far apart things are
            float minDistance = 0.5f;
            float maxDistance = 5f;

            //compute a random distance from the last foliage instance at which a new instance
            //is placed
            float distToFoliage = MiscMath.Lerp(minDistance, maxDistance, (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble());

            //similar parameters to work for how far offset the instances are
            float minOffset = -0.35f;
            float maxOffset = 0.2f;

            //same business for scale
            float minSize = 1.0f;
            float maxSize = 2f;

            foreach (EditableObject obj in objects)
            {
                if (obj is EditableCollisionBlock)
                {
                    PopulateBlockWithFoliage((EditableCollisionBlock)obj, minDistance, maxDistance, minOffset, maxOffset, minSize, maxSize);
                }
                else if (obj is EditableCollisionEdge)
                {
                    EditableCollisionEdge edge = obj as EditableCollisionEdge;
                    Xna.Vector3 start = edge.Start.GetWorldLocation();
                    Xna.Vector3 end = edge.End.GetWorldLocation();

                    //check to see whether this edge is part of a CW or CCW collision block
                    //if we want to place a thing for a given terrain edge we have to know whether
                    //to supply the start and end points in CW or CCW order to the function that
                    //does the edge drop, which uses the signed area of the quadrilateral as a heuristic
                    //to determine how to shift things along
                    EditableCollisionBlock owningBlock = edge.GetOwningBlock();
                    if (!CollisionHelpers.IsCounterClockwise(owningBlock.ControlPoints.Data, owningBlock.ControlPoints.Count))
                    {
                        Xna.Vector3 temp = start;
                        start = end;
                        end = temp;
                    }

                    PopulateEdgeWithFoliage(start, end, minDistance, maxDistance, minOffset, maxOffset, minSize, maxSize, ref distToFoliage);
                }
            }
        }

        /// <summary>
        /// Walks along the edge, moving start to each drop point. For length 10 and distance 3, the
        /// first drop is at 0.3 of the way and 7 remains. A next distance of 4 drops at 4/7 and
        /// leaves 3, and a distance of 5 then exceeds what remains, so 2 is carried to the next
        /// edge.
        /// </summary>
        public void PopulateEdgeWithFoliage(Xna.Vector3 start, 
            Xna.Vector3 end, 
            float minDistance, 
            float maxDistance,
            float minOffset, 
            float maxOffset, 
            float minSize,
            float maxSize,
            ref float distToFoliage)
        {
            Xna.Vector3 unitVec = end - start;
            float edgeLength = (end - start).Length();
            unitVec /= edgeLength;

            // The right vector is the reversed edge direction scaled by the random size, which
            // sets both facing and scale. The random offset pushes the drop along the edge's
            // perpendicular.
            Xna.Vector2 dir = new Xna.Vector2(-unitVec.X, -unitVec.Y) ;
            Xna.Vector2 offsetDir = new Xna.Vector2(-unitVec.Y, unitVec.X);

            // Each drop picks one of these model names using Next() modulo the list length.
            string[] foliageList = new string[]{ "test", "test2","test3", "test4", "test5" };
            
            //do the foliage drop
            while (edgeLength >= distToFoliage)
            {
                //drop an instance of foliage at the computed distance between start and end
                float lerp = distToFoliage / edgeLength;
                start = Xna.Vector3.Lerp(start, end, lerp);

                //choose a random size for the resultant item
                float randSize = MiscMath.Lerp(minSize, maxSize, (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble());

                //pick a random offset for the result
                float randOffset = MiscMath.Lerp(minOffset, maxOffset, (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble());
                
                //drop the instance
                DropNewFoliageInstance(foliageList[(MiscMath.NonDeterministicRandomNumberGenerator.Next()) % foliageList.Length],
                    null,
                    new Xna.Vector2(start.X, start.Y) + offsetDir * randOffset,
                    dir * randSize);

                edgeLength -= distToFoliage;

                //get how far away the next foliage instance should be
                distToFoliage = MiscMath.Lerp(minDistance, maxDistance, (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble());

            }

            //compute how far away from our next prop we are
            distToFoliage = distToFoliage - edgeLength;
        }
        
        /// <summary>
        /// Walks the collision mesh as a closed loop, including the edge from the last point back
        /// to the first, in world space. The block must have a collision mesh.
        /// </summary>
        public void PopulateBlockWithFoliage(EditableCollisionBlock block, float minDistance, float maxDistance, float minOffset, float maxOffset, float minSize, float maxSize)
        {
            
            Arena.CollisionBlock BlockObj = block.Block;
            
            float distToFoliage = MiscMath.Lerp(minDistance, maxDistance, (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble());
            //traverse all the edges of the collision block
            Xna.Vector3[] points = BlockObj.CollisionMesh.Points;
            Xna.Matrix transform = BlockObj.CollisionMesh.TransformMatrix;
            for (int edgeIndex = 0; edgeIndex < points.Length; ++edgeIndex)
            {
                Xna.Vector3 start = Xna.Vector3.Transform(points[edgeIndex], transform);
                Xna.Vector3 end = Xna.Vector3.Transform(points[(edgeIndex + 1) % points.Length], transform);

                PopulateEdgeWithFoliage(start, end, minDistance, maxDistance, minOffset, maxOffset, minSize, maxSize, ref distToFoliage);
            }
        }

        public void DropNewFoliageInstance(string modelName, string textureName, Xna.Vector2 loc, Xna.Vector2 right)
        {
            Editor TheEditor = Editor.GetEditor();

            // The transform's Up is perpendicular to right with the same length, so the given size
            // scales both axes.
            Xna.Matrix foliageTransform = Xna.Matrix.CreateTranslation(new Xna.Vector3(loc, 0f));
            foliageTransform.Right = new Xna.Vector3(right.X, right.Y, 0f);
            foliageTransform.Up = new Xna.Vector3(-right.Y, right.X, 0f );
            FoliageInstance newFoliage = new FoliageInstance(TheEditor.CurrentArena, modelName, textureName, foliageTransform);
            // Each foliage instance gets a new guid and is added through AddEntity, making its
            // creation undoable.
            newFoliage.Guid = Guid.NewGuid();
            TheEditor.AddEntity(new EditableFoliageInstance(TheEditor.CurrentArena, newFoliage));
        }

        /// <summary>
        /// The general selection is only cleared here. Box selection itself is done by the
        /// collision editor.
        /// </summary>
        public void BoxSelectObjects(Xna.Vector2 topLeft, Xna.Vector2 bottomRight)
        {
            ClearSelectedObjects();
            CollEd.BoxSelectObjects(topLeft, bottomRight);
        }

        public bool BeginEditTransaction()
        {
            // CollEd gets the first chance to open a transaction. If it does, no general
            // transaction is opened. Otherwise any pending one is finished, and the general
            // selection's starting transforms are captured for ApplyTransformOperation.
            if (CollEd.BeginEditTransaction())
                return true;

            if (null != CurrentTransaction)
            {
                FinishEditTransaction();
            }

            if (0 == SelectedGeneralObjects.Count)
            {
                return false;
            }

            CurrentTransaction = new Transaction(ETransactionType.Edit);
            CurrentTransaction.BeginEdit(SelectedGeneralObjects);
            CurrentTransaction.SetSelectedObjects(SelectedGeneralObjects);
            TransactionStateInProgress.BeginTransaction(SelectedGeneralObjects);
            return true;
        }

        public bool FinishEditTransaction()
        {
            // CollEd finishes first. bReEntrancy stops a nested finish while the transaction is
            // being committed and is reset in finally even if committing throws.
            if (CollEd.FinishEditTransaction())
            {
                return true;
            }

            if (null == CurrentTransaction)
                return false;

            if (bReEntrancy)
                return false;
            bReEntrancy = true;
            try
            {
                CurrentTransaction.FinishEdit(SelectedGeneralObjects);
                UndoSystem.GetUndoSystem().AddTransaction(CurrentTransaction);
                CurrentTransaction = null;
                TransactionStateInProgress.FinishTransaction(SelectedGeneralObjects);
            }
            finally
            {
                bReEntrancy = false;
            }
            return true;
        }

        public bool BeginInclusiveEditTransaction()
        {
            // Unlike BeginEditTransaction, one transaction here covers the combined selection of
            // both editors. A transaction pending in either editor is finished first.
            if (null != CurrentTransaction || null != CollEd.GetCurrentTransaction())
            {
                FinishEditTransaction();
            }
            if (0 == SelectedGeneralObjects.Count && 0 == CollEd.SelectedObjects.Count)
            {
                return false;
            }

            CurrentTransaction = new Transaction(ETransactionType.Edit);

            DynamicArray<EditableObject> transactionObjects = GetSelectedObjects();
            CurrentTransaction.BeginEdit(transactionObjects);
            CurrentTransaction.SetSelectedObjects(transactionObjects);
            TransactionStateInProgress.BeginTransaction(transactionObjects);
            return true;
        }

        public bool FinishInclusiveEditTransaction()
        {
            // Objects are resolved from the guids recorded when the transaction began, and the
            // same re-entrancy guard applies.
            if (null == CurrentTransaction)
                return false;

            if (bReEntrancy)
                return false;
            bReEntrancy = true;
            try
            {
                DynamicArray<EditableObject> transactionObjects = GetTransactionObjects();
                CurrentTransaction.FinishEdit(transactionObjects);
                UndoSystem.GetUndoSystem().AddTransaction(CurrentTransaction);
                CurrentTransaction = null;
                TransactionStateInProgress.FinishTransaction(transactionObjects);
            }
            finally
            {
                bReEntrancy = false;
            }
            return true;
        }

        public bool IsTransacting()
        {
            // A transaction open in either editor counts.
            return null != CurrentTransaction || null != CollEd.GetCurrentTransaction();
        }

        public void BeginContinuousOperation()
        {
            CollEd.BeginContinuousOperation();
        }

        public void FinishContinuousOperation()
        {
            CollEd.FinishContinuousOperation();
        }

        public bool UpdateScaling(Xna.Matrix scaleMat)
        {
            // In the UVs target only texture coordinates are scaled. Otherwise collision objects
            // go first, and a failure there stops the general objects from changing.
            if (EEditTarget.UVs == GetEditTarget())
            {
                return CollEd.UpdateUVScaling(scaleMat);
            }

            if (!CollEd.UpdateScaling(scaleMat))
                return false;

            return ApplyTransformToSelectedGeneralObjects(scaleMat);
        }

        public bool ApplyTransform(Xna.Matrix rotationMat)
        {
            if (EEditTarget.UVs == GetEditTarget())
            {
                // In the UVs target texture coordinates receive the inverse matrix.
                return CollEd.ApplyTransformToUVs(Xna.Matrix.Invert(rotationMat));
            }

            if (!CollEd.ApplyTransform(rotationMat))
                return false;

            return ApplyTransformToSelectedGeneralObjects(rotationMat);
        }

        private bool ApplyTransformToSelectedGeneralObjects(Xna.Matrix xform)
        {
            // The selection index must match the slot TransactionStateInProgress filled when the
            // transaction began.
            for (int selectionIndex = 0; selectionIndex < SelectedGeneralObjects.Count; ++selectionIndex)
            {
                EditableObject obj = SelectedGeneralObjects[selectionIndex];
                if (!ApplyTransformOperation(obj, selectionIndex, xform))
                    return false;

                bDirty = true;
            }

            return true;
        }

        /// <summary>
        /// The result is built from the transform captured at transaction start rather than the
        /// current one, so each call during a drag passes the total change and repeated calls do
        /// not compound. The stored state is updated only when SetTransform accepts the result.
        /// </summary>
        protected bool ApplyTransformOperation(EditableObject objCurrent, int objectSelectionIndex, Xna.Matrix xForm)
        {
            Xna.Matrix initialXform = TransactionStateInProgress.GetInitialTransform(objectSelectionIndex);

            Xna.Matrix resultXform = initialXform * xForm;

            if (objCurrent.SetTransform(resultXform))
            {
                TransactionStateInProgress.UpdateTransform(objectSelectionIndex, resultXform);
                return true;
            }
            
           return false;
        }

        /// <summary>
        /// The source type needs a parameterless constructor, and Transaction.CopyObject fills in
        /// the new instance.
        /// </summary>
        public static Object CopyObject(Object src)
        {
            Type ObjType = src.GetType();
            Object copy = Activator.CreateInstance(ObjType);

            Transaction.CopyObject(ObjType, src, copy);
            return copy;
        }

        /// <summary>
        /// Count is a sentinel used by ToggleEditMode's modulo, so new modes belong before it.
        /// </summary>
        public enum EEditMode
        {
            /** Adding vertices and blocks */
            Draw,

            /** Translating vertices and blocks */
            Translate,

            /** Rotating vertices and blocks */
            Rotate,

            /** scaling vertices and blocks */
            Scale,

            /** Scaling and rotating blocks */
            Scrotate,

            /** Freely transforming vertices and blocks */
            FreeTransform,

            /** Universal tool A*/
            UniversalToolA,

            /** Universal tool B*/
            UniversalToolB,

            /** Cutting a block's accumulated collision in half */
            Cutting,

            Count
        };

        /// <summary>
        /// Only collision blocks can be picked for BlockGuid, and OnAttachObjectsClosed resolves it
        /// back to the block.
        /// </summary>
        public class BlockSelectionObject : DummyEditableObject
        {
            [Editable(SelectableType = "EditableCollisionBlock", bCopyTransactable = true)]
            public Guid BlockGuid;
        }

        /// <summary>
        /// Count is a sentinel for ToggleEditTarget, and the order here is the toggle order.
        /// </summary>
        public enum EEditTarget
        {
            Geometry,
            Images,
            UVs,
            Prefabs,

            Count
        };

        /// <summary>
        /// These texts double as command keys matched in OnRightClickOption, so changing one
        /// changes which action runs.
        /// </summary>
        public const string MakeSquishyString = "Make Squishy";
        public const string ActionsStr = "Actions";
        public const string EditActionStr = "Edit";
        public const string RemoveActionStr = "Remove";
        public const string AddActionStr = "Add New";
        public const string AddConditionStr = "Add New";
        public const string EditConditionsStr = "Conditions";
        public const string RemoveConditionStr = "Remove";
        public const string AttachString = "Attach Selected Objects to Block";
        /// <summary>
        /// A file name containing this suffix marks an autosave, which keeps the arena name and
        /// dirty flags when saved.
        /// </summary>
        private const string AutoSaveSuffix = "_autosave";

        /** The right click contextual options */
        private const string LaunchGameStr = "Launch this level in game";
        private const string EditArenaStr = "Edit Arena Properties";
        private const string EditLayersStr = "Edit Arena Layers";
        private const string SetInitialSpawnPointStr = "Set as Initial Spawn Point";
        private const string EditPropertiesStr = "Edit Properties";
        /// <summary>
        /// The trailing spaces separate the prefix from the appended item name that the prefix
        /// match skips over.
        /// </summary>
        private const string MoveForwardStr = "Bring forward ";
        private const string MoveBackStr = "Move back ";
        private const string EnableParticleCollisionStr = "Enable particle collision";
        private const string DisableParticleCollisionStr = "Disable particle collision";
        private const string FlipHorizontalStr = "Flip Horizontal";
        private const string FlipVerticalStr = "Flip Vertical";

        public EditorGameCode EditorGameCode;
        /// <summary>
        /// EditorLoop is created in the constructor, and Update drives it.
        /// </summary>
        public EditorGameLoop EditorLoop;

        public BrowserForm BrowserForm;
        public ViewportForm ViewportForm;
        public HotkeysForm HotkeysForm;
        /// <summary>
        /// The graphics device service is bound to the viewport form's window in the constructor.
        /// </summary>
        public GraphicsDeviceService GDS = null;
        
        /// <summary>
        /// The collision editor is created in the constructor and consulted first by most
        /// selection, transform and transaction calls.
        /// </summary>
        public CollisionEditor CollEd = null;

        /// <summary>
        /// MainScene is shared by every arena made or loaded in this session.
        /// </summary>
        public GameWork.Graphics.Scene MainScene = null;

        /** The current arena in use */
        public Arena CurrentArena = null;
        public EditableArenaProperties ArenaProperties;
        public EditableArenaLayers Layers;

        /** Selected objects */
        private DynamicArray<EditableObject> SelectedGeneralObjects = new DynamicArray<EditableObject>();
        /// <summary>
        /// This polygon list is built lazily by UpdateSelectedImagesBoxes and destroyed and set to
        /// null in DestroyArena.
        /// </summary>
        private PolygonListControlProxy SelectedImagesBoxes = null;

        /** The clipboards */
        public DynamicArray<Clipboard> Clipboards;
        /// <summary>
        /// ClipboardIndex changes only through SetClipboardIndex, which rejects indices outside the
        /// clipboard list.
        /// </summary>
        private int ClipboardIndex;

        /** The current edit mode */
        protected EEditMode EditMode = EEditMode.Draw;

        /** The current edit target */
        protected EEditTarget EditTarget = EEditTarget.Geometry;

        // Stuff for the game process
        private bool bGameProcessTerminated = false;
        /// <summary>
        /// GameProcess is set by AskLaunchGame and released by CaptureGameOutput after the exit
        /// flag is seen.
        /// </summary>
        private System.Diagnostics.Process GameProcess;

        // Transaction stuff
        private Transaction CurrentTransaction = null;
        /// <summary>
        /// Holds each general object's transform from the start of the transaction, indexed by
        /// selection position.
        /// </summary>
        TransactionState TransactionStateInProgress = new TransactionState();
        /// <summary>
        /// bReEntrancy is true only while a finish is being committed.
        /// </summary>
        bool bReEntrancy = false;

        /** Colors */
        public Xna.Color SelectedColor = Xna.Color.Yellow;
        public Xna.Color UnselectedColor = Xna.Color.White;

        /**
         * Dirtiness indicator.
         * The only dirty checks done on collision editor objects are for placed objects, not selected objects.
         * For general editor objects, there is no such separation, so the only dirties recorded are commited dirties.
         */
        public bool bDirty = false;


        /// <summary>
        /// Content is static so that other code can reach it without the instance, and Init creates
        /// it.
        /// </summary>
        public static Microsoft.Xna.Framework.Content.ContentManager Content;

        /// <summary>
        /// TheEditor is set only by GetEditor, after the private constructor returns.
        /// </summary>
        static Editor TheEditor;
        
        /// <summary>
        /// Marks the engine as running in editor mode before creating the forms, the collision
        /// editor, the graphics device and the game loop. The loop's task mask drops the render
        /// task.
        /// </summary>
        private Editor()
        {
            GameWork.EngineGlobalSettings.bEditor = true;
            
            BrowserForm = new BrowserForm( this );
            ViewportForm = new ViewportForm( this );
            CollEd = new CollisionEditor();

            GDS = GraphicsDeviceService.AddRef( ViewportForm.Handle, 100, 100 );

            uint Mask = uint.MaxValue;
            Mask = GameLoop.RemoveTaskFromMask( Mask, GameLoop.EAsyncTask.RenderTask );
            EditorLoop = new EditorGameLoop( Mask );

            EditorLoop.Init( null, null, "Amaranth" );
            EditorLoop.InitRendering( GDS.GraphicsDevice );

            // This registration is what GetEditorForType is compared against when SelectObject,
            // SetSelectedObjects and PasteFromClipboard decide which objects belong to this
            // editor.
            UndoSystem.GetUndoSystem().RegisterEditor( this, typeof( EditableObject ) );
        }
    }
}
