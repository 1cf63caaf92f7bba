/*
 * Builds and runs a 3D scene of animated books: book definitions are read from an XML file, each
 * one becomes a Book with a skinned cover model and a ring of page models, and the scene places,
 * lights and animates them every frame while steering a camera toward the selected book. Update
 * calls TryInit on every frame until the desk, the book definitions, the models, the animations
 * and the textures are all available, and only then lays out the books, updates each one and moves
 * the camera. Each Book is a small state machine (Closed, Opening, Open, Closing). Its pages
 * borrow render targets from three static pools held by BookPage, and GrabNextRenderTarget asks
 * the scene which targets visible pages still use. The current page's render target is sent to the
 * simulation thread in a "PageRenderTarget" message. BookPage.StaticInit must run before any page
 * grabs a target, and DestroyBooks releases the pools through StaticDestroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;
using GameWork.Animation;
using GameWork.Audio;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Streaming;
using GameWork.Threading;
using GameWork.Threading.Messages;

namespace Inversion2D.UI
{
    /// <summary>
    /// Owns the scene, its camera, the desk and every Book. CurrentBookIndex stays -1 until the
    /// first SelectBook, which InitBooks makes with MainBookName once all content is ready. Members
    /// that index Books with CurrentBookIndex therefore assume initialization has finished.
    /// </summary>
    public class LibraryScene
    {
        // constants
        public const string MainBookName = "paperbound";
        
        public static float BookOpenSpeed = 0.25f;
        /// <summary>
        /// Closing speed that Book.SetAnimState puts into ClosingSpeed when a book is forced to
        /// Closed, or to Closing from an open or opening state.
        /// </summary>
        public static float BookCloseSpeed = 0.5f;

        /// <summary>
        /// In degrees. SetupPedestalScene tilts every pedestal book by the negative of this angle
        /// about X. The panning camera pitches to the same negative angle, or to half of it while
        /// the focused book is not open.
        /// </summary>
        public static float PedestalSurfaceAngle = 82.5f;

        // Content
        private const string DeskTextureFilename = "../Models/DeskUV_0";
        /// <summary>
        /// Requested by LoadDeskContent when the scene is built and polled by InitDesk. Update does
        /// not get past initialization until this model is available.
        /// </summary>
        private const string DeskModelFilename = "PaperboundDesk";

        /// <summary>
        /// Used by the Book constructor whenever a definition's ModelName is null or whitespace.
        /// </summary>
        private const string DefaultBookModelName = "Books/Book_default";
        private const string DefaultBookTexFilename = "Books/PaperboundCover";
        private const string JourneyTexFilename = "Books/journey2048x2048two";
        private const string SkullKingdomTexFilename = "Books/SkullKingdomCover";
        private const string FiveRingsTexFilename = "Books/5rings2048";
        private const string EgyptCoverFilename = "Books/EgyptCover";
        private const string InfernoTexFilename = "Books/inferno2048";
        private const string JourneyFrameTexFilename = "Books/border_journey";
        private const string SkullKingdomFrameTexFilename = "Books/border_inferno";
        private const string FiveRingsFrameTexFilename = "Books/border_5Rings";
        private const string EgyptFrameTexFilename = "Books/border_egypt";
        private const string InfernoFrameTexFilename = "Books/border_Inferno";
        /// <summary>
        /// Noise texture that SetInkwashShaderParams binds as "InkwashTexture" on every cover and
        /// page material. LoadBooksContent requests it.
        /// </summary>
        private const string BookNoiseTextureName = "Books/BookNoise";
        /// <summary>
        /// Sprite texture for the lock icon quad that Book.UpdateDecals builds for locked books
        /// other than the main book.
        /// </summary>
        private const string LockIconTextureName = "UI/LockIcon";
        private const string DefaultOpenAnimationFilename = @"../Anim/Books/Book_open_01";

        /// <summary>
        /// One page of a book: a skinned model that shows only the asset's "Page_" meshes, plus the
        /// render target its front side samples. It is a struct, and this file writes its fields
        /// through Pages.Data[index] while reading through Pages[index]; new writes should follow
        /// that pattern. The static members form pools of render targets shared by every book of
        /// every LibraryScene.
        /// </summary>
        public struct BookPage
        {
            /// <summary>
            /// Page height divided by page width. StaticInit sizes single-page targets to half the
            /// window width by that width times this ratio, so a 1920-pixel-wide window gives 960 x
            /// 1215 after the int cast.
            /// </summary>
            public const float PhysicalAspectRatio = 1.2657807f;

            /// <summary>
            /// Together with TexcoordsBR, this bounds the page region in pixels of a 2048-pixel
            /// texture, a region 652 x 1028 pixels in size. ComputeSecondaryTextureTransform and
            /// SetInkwashShaderParams divide these values by 2048 to work in 0..1 texture space.
            /// </summary>
            public static Vector2 TexcoordsTL = new Vector2( 1390.0f, 1014.0f );
            public static Vector2 TexcoordsBR = new Vector2( 2042.0f, 2042.0f );

            /// <summary>
            /// Shader parameter names for the render-target textures and their transforms on page
            /// materials. IsRenderTargetUsedByPage reads the two texture names back from material
            /// 0. Other code in this file writes the same names as string literals, so a rename
            /// must change both.
            /// </summary>
            public const string FrontsideTextureParamName = "SecondaryTexture";
            public const string FrontsideTextureTransformParamName = "SecondaryTextureTransform";
            public const string BacksideTextureParamName = "BacksideSecondaryTexture";
            public const string BacksideTextureTransformParamName = "BacksideSecondaryTextureTransform";

            private readonly int PageIndex;

            /// <summary>
            /// Page model built by Book.CreatePageModel. Its anim node at layer 0, node 0 is read
            /// by PlayAnimation, SeekAnimationTime, GetAnimNode and IsIdle.
            /// </summary>
            public SkinnedModelControlProxy Model;
            /// <summary>
            /// Render target the page's front side samples. SetRenderTargetTexture binds "FX/black"
            /// instead when this is null.
            /// </summary>
            public RenderTargetControlProxy RenderTarget;
            /// <summary>
            /// Distance the page sits from the book along the negated camera forward vector.
            /// Book.UpdateModelTransforms eases it toward a target each frame, snaps it for hidden
            /// pages, and derives the page's sort order from it.
            /// </summary>
            public float CurrentDepthOffset;

            /// <summary>
            /// A translation of 10000 on X that moves secondary texture coordinates far off the
            /// page. SetRenderTargetTexture's assert treats this exact matrix as the marker that no
            /// secondary texture is mapped.
            /// </summary>
            public static Matrix NoTexturePageTransform = Matrix.CreateTranslation( 10000.0f, 0.0f, 0.0f );

            /// <summary>
            /// 16 x 16 target created by StaticInit and handed out by GetDummyRenderTarget. No page
            /// ever takes it from a pool.
            /// </summary>
            public static RenderTargetControlProxy DummyRenderTarget;
            /// <summary>
            /// StaticInit creates 3 single-page targets, 6 double-width targets and 2 targets the
            /// size of the window. GrabNextRenderTarget picks the pool.
            /// </summary>
            public static RenderTargetControlProxy[] RenderTargetPool;
            public static RenderTargetControlProxy[] DoublePageRenderTargetPool;
            public static RenderTargetControlProxy[] ScreenDimensionsRenderTargetPool;

            /// <summary>
            /// Selects the double-width pool and the half-width texture transform. The
            /// screen-dimensions flag is checked first, so it wins when both are set.
            /// </summary>
            public static bool bRenderingDoublePages;
            /// <summary>
            /// Read only by Book.UpdateShaderParameters: while this flag or bRenderingDoublePages
            /// is set, the previous page's texture transforms are left alone even when that page is
            /// hidden.
            /// </summary>
            public static bool bCustomLeftPageRendering;
            public static bool bRenderingToScreenDimensions;

            /// <summary>
            /// Round-robin cursors, one per pool, that FindUnusedRenderTargetInPool advances past
            /// each target it returns, so the next search starts after it.
            /// </summary>
            private static int NextRenderTargetIndex = 0;
            private static int NextDoublePageRenderTargetIndex = 0;
            private static int NextScreenDimensionsRenderTargetIndex = 0;

            public BookPage( int pageIndex, SkinnedModelControlProxy model )
            {
                this.PageIndex = pageIndex;
                this.Model = model;
                this.RenderTarget = null;
				this.CurrentDepthOffset = 0.0f;
            }

            /// <summary>
            /// Destroys only the page model. The render target belongs to a static pool and stays
            /// alive until StaticDestroy.
            /// </summary>
            public void Destroy()
            {
                if ( this.Model != null )
                {
                    this.Model.Destroy();
                }
            }

            /// <summary>
            /// Throws KeyNotFoundException if animName is not in animDictionary. A node that is not
            /// an AnimFilterNode makes the cast yield null and the call throw. With
            /// bStartFromBeginning false, the node keeps its current time, which lets a flip
            /// reverse mid-way.
            /// </summary>
            public void PlayAnimation( string animName, float speed, Dictionary<string, AnimationEntry> animDictionary, bool bStartFromBeginning = true )
            {
                var node = this.Model.AnimStack.Layers[ 0 ].Nodes[ 0 ] as AnimFilterNode;
                node.Play( animDictionary[ animName ], speed, bStartFromBeginning );
            }

            /// <summary>
            /// Parks the page at a point in an animation: it plays the clip at speed 0 and then
            /// sets the time by lerping the clip's start and end times. normalizedTime 0 lands on
            /// the start time, 1 on the end time and 0.5 halfway between.
            /// </summary>
            public void SeekAnimationTime( string animName, float normalizedTime, Dictionary<string, AnimationEntry> animDictionary )
            {
                AnimFilterNode node = this.GetAnimNode();
                node.Play( animDictionary[ animName ], 0.0f, true );

                var anim = animDictionary[ animName ];
                node.AnimationTime = MiscMath.Lerp( anim.GetStartTime(), anim.GetEndTime(), normalizedTime );
            }

            public AnimFilterNode GetAnimNode()
            {
                var node = this.Model.AnimStack.Layers[ 0 ].Nodes[ 0 ] as AnimFilterNode;
                return node;
            }

            public bool IsIdle()
            {
                var node = this.Model.AnimStack.Layers[ 0 ].Nodes[ 0 ] as AnimFilterNode;
                return node.IsIdle();
            }

            /// <summary>
            /// Sets the same backside texture and transform on every material of the page model.
            /// </summary>
            public void SetBacksideTexture( string textureName, Matrix texForm )
            {
                Material mat;
                for ( int i = 0; i < this.Model.Materials.Length; ++i )
                {
                    mat = this.Model.Materials[ i ];
                    mat.SetTextureParameter( BacksideTextureParamName, textureName );
                    mat.SetMatrixParameter( BacksideTextureTransformParamName, texForm );
                }
            }

            /// <summary>
            /// Scans the whole pool starting at searchStart, so with 3 targets and searchStart 2 it
            /// checks indices 2, 0 and 1. It returns the first target that no visible page of a
            /// non-closed book uses and moves the cursor just past it: if index 0 is free,
            /// searchStart becomes 1. When every target is in use, it logs the failure and hands
            /// out pool[searchStart] anyway, so two pages can then share one target.
            /// </summary>
            private static RenderTargetControlProxy FindUnusedRenderTargetInPool( LibraryScene scene, RenderTargetControlProxy[] pool, string poolName, ref int searchStart )
            {
                for ( int i = 0; i < pool.Length; ++i )
                {
                    int index = ( i + searchStart ) % pool.Length;
                    if ( !scene.IsRenderTargetUsedByPage( pool[ index ] ) )
                    {
                        searchStart = ( index + 1 ) % pool.Length;
                        return pool[ index ];
                    }
                }

                Logger.LogFailure( poolName + " render target pool too small. Reusing in-use render target", false );

                var reusedRT = pool[ searchStart ];
                searchStart = ( searchStart + 1 ) % pool.Length;
                return reusedRT;
            }

            /// <summary>
            /// Requires StaticInit to have run, because each pool array is null before then and
            /// afterwards StaticDestroy. The pool is chosen from the static flags at the moment of
            /// the call, so changing a flag later does not move pages that already hold a target.
            /// </summary>
            public static RenderTargetControlProxy GrabNextRenderTarget( LibraryScene scene )
            {
                if ( bRenderingToScreenDimensions )
                {
                    return FindUnusedRenderTargetInPool( scene, ScreenDimensionsRenderTargetPool, "Screen Dimensions", ref NextScreenDimensionsRenderTargetIndex );
                }
                else if ( bRenderingDoublePages )
                {
                    return FindUnusedRenderTargetInPool( scene, DoublePageRenderTargetPool, "Double-page", ref NextDoublePageRenderTargetIndex );    
                }
                else
                {
                    return FindUnusedRenderTargetInPool( scene, RenderTargetPool, "Single-page", ref NextRenderTargetIndex );
                }
            }

            /// <summary>
            /// Builds the matrix that maps a page's texture coordinates into its render target. In
            /// XNA's row-vector convention A * B applies A first. The first step maps the atlas
            /// page region to 0..1: u = 1390/2048 goes to 0 and u = 2042/2048 goes to 1, through a
            /// translation by about (-0.679, -0.495) and then a scale by about (3.141, 1.992). The
            /// later steps adjust for window-sized targets and select the half of a double target
            /// for front or back faces.
            /// </summary>
            public static Matrix ComputeSecondaryTextureTransform( bool bFrontFace )
            {
                var rtRes = TexcoordsBR - TexcoordsTL;
                var atlasRes = new Vector2( 2048.0f );
                Matrix normalizedTC = Matrix.CreateTranslation( new Vector3( -TexcoordsTL / atlasRes, 0.0f ) ) * Matrix.CreateScale( new Vector3(atlasRes / rtRes, 0.0f) );

                if ( bRenderingToScreenDimensions )
                {
                    Vector2 windowDimensions = GraphicsHelpers.GetWindowDimensions();

                    // Note: due to how we compute the renderthat projection, we must
                    // compare aspect ratios NOT by comparing width/height. We must do 
                    // it by comparing height/width.
                    float screenAR  = windowDimensions.Y / windowDimensions.X;
                    // The page is taller relative to its width than a landscape window. For 1920 x
                    // 1080, screenAR is 0.5625, so the ratio is about 2.2503.
                    float physicalToScreenRatio = PhysicalAspectRatio / screenAR;

                    float scaleFactor = physicalToScreenRatio;
                    // Scales v about its centre: with factor 2.2503, the offset is about -0.625,
                    // so v = 0.5 stays at 0.5 while v = 0 goes to about -0.625 and v = 1 to about
                    // 1.625.
                    float offset = ( scaleFactor - 1.0f ) * -0.5f;
                    var scaleMat = Matrix.CreateScale( 1.0f, scaleFactor, 1.0f ) * Matrix.CreateTranslation( 0.0f, offset, 0.0f );

                    normalizedTC *= scaleMat;
                }

                // Double targets hold two pages side by side, so u is halved to cover one half.
                // Single targets keep the full width.
                float llxTileRatio = bRenderingDoublePages ? 0.5f : 1.0f;
                normalizedTC *= Matrix.CreateScale( new Vector3( llxTileRatio, 1.0f, 1.0f ) );

                if ( bFrontFace )
                {
                    // The front face reads the right half of a double target (u shifted by 0.5)
                    // and the whole width of a single target (shift 0).
                    normalizedTC *= Matrix.CreateTranslation( 1.0f - llxTileRatio, 0.0f, 0.0f );
                }
                else
                {
                    // The back face is mirrored horizontally. With double pages, u goes through
                    // 0.5u, then -0.5u + 0.5, so 0..1 lands on 0.5..0, the left half reversed.
                    // With single pages, u becomes 1 - u.
                    normalizedTC *= Matrix.CreateScale( new Vector3( -1.0f, 1.0f, 1.0f ) ) * Matrix.CreateTranslation( llxTileRatio, 0.0f, 0.0f );
                }

                return normalizedTC;
            }

            /// <summary>
            /// Guarded by RenderTargetPool being null, so InitBooks can call it on every frame and
            /// only the first call after startup or after StaticDestroy allocates anything. Sizes
            /// come from the window at that moment: 1920 x 1080 gives 960 x 1215 single targets,
            /// 1920 x 1215 double targets and 1920 x 1080 screen targets. Later window changes are
            /// not picked up until the pools are rebuilt.
            /// </summary>
            public static void StaticInit()
            {
                if ( RenderTargetPool == null )
                {
                    DummyRenderTarget = new RenderTargetControlProxy( "LibraryDummy", 16, 16, SurfaceFormat.Color, 1);
                    var windowDimensions = GraphicsHelpers.GetWindowDimensions();

                    Vector2 dimensions;
                    dimensions.X = windowDimensions.X / 2;
                    dimensions.Y = dimensions.X * PhysicalAspectRatio;

                    int numRenderTargets = 3;
                    RenderTargetPool = new RenderTargetControlProxy[ numRenderTargets ];
                    for ( int i = 0; i < numRenderTargets; ++i )
                    {
                        RenderTargetPool[ i ] = new RenderTargetControlProxy( "Page " + i, (int)dimensions.X, (int)dimensions.Y, SurfaceFormat.Color, 1 );
                    }

                    int numDoublePageRenderTargets = 6;
                    DoublePageRenderTargetPool = new RenderTargetControlProxy[ numDoublePageRenderTargets ];
                    for ( int i = 0; i < numDoublePageRenderTargets; ++i )
                    {
                        DoublePageRenderTargetPool[ i ] = new RenderTargetControlProxy( "DoublePage " + i, (int)dimensions.X * 2, (int)dimensions.Y, SurfaceFormat.Color, 1 );
                    }

                    int numScreenDimensionsRenderTargets = 2;
                    ScreenDimensionsRenderTargetPool = new RenderTargetControlProxy[ numScreenDimensionsRenderTargets ];
                    for ( int i = 0; i < numScreenDimensionsRenderTargets; ++i )
                    {
                        ScreenDimensionsRenderTargetPool[ i ] = new RenderTargetControlProxy( "Page_ScreenDimensions " + i, (int)windowDimensions.X, (int)windowDimensions.Y, SurfaceFormat.Color, 1 );
                    }
                }
            }

            /// <summary>
            /// Destroys every pooled target and nulls the arrays so that the next StaticInit
            /// rebuilds them. The fields are static, so this takes the targets away from every book
            /// of every LibraryScene, including any page still holding one in RenderTarget.
            /// </summary>
            public static void StaticDestroy()
            {
                if ( DummyRenderTarget != null )
                {
                    DummyRenderTarget.Destroy();
                    DummyRenderTarget = null;
                }

                if ( RenderTargetPool != null )
                {
                    for ( int i = 0; i < RenderTargetPool.Length; ++i )
                    {
                        RenderTargetPool[ i ].Destroy();
                    }
                }
                RenderTargetPool = null;

                if ( DoublePageRenderTargetPool != null )
                {
                    for ( int i = 0; i < DoublePageRenderTargetPool.Length; ++i )
                    {
                        DoublePageRenderTargetPool[ i ].Destroy();
                    }
                }
                DoublePageRenderTargetPool = null;

                if ( ScreenDimensionsRenderTargetPool != null )
                {
                    for ( int i = 0; i < ScreenDimensionsRenderTargetPool.Length; ++i )
                    {
                        ScreenDimensionsRenderTargetPool[ i ].Destroy();
                    }
                }
                ScreenDimensionsRenderTargetPool = null;
            }
        }

        /// <summary>
        /// One book: a cover model plus a ring of Pages.Capacity page models, 5 as constructed.
        /// Page indices wrap modulo Pages.Count, and CurrentPageIndex is the page being read.
        /// DoOpen refers to the page before it as the left page. Every frame, LibraryScene.Update
        /// sets the transform through ApplyTransform and then calls Update, which advances the
        /// open/close state machine, the animations, the page depths and the shader parameters.
        /// </summary>
        public class Book
        {
            /// <summary>
            /// Static sound library shared by all books. LoadBooksContent loads it before any book
            /// can open, close or flip a page.
            /// </summary>
            public static SoundLibrary Sounds;

            /// <summary>
            /// Closed becomes Opening only in DoOpen, which runs from a queued OpenBook. Opening
            /// becomes Open when the cover clip has stopped at its end and every page is idle. Open
            /// or Opening becomes Closing in CloseBook. Closing becomes Closed when the cover time
            /// reaches exactly 0 with all visible pages resting. SetAnimState can force any status.
            /// </summary>
            public enum EAnimStatus
            {
                Closed,
                Closing,
                Open,
                Opening,
            }

            /// <summary>
            /// Scale for page depth offsets. The current page targets 0.5 * 0.6 = 0.3, and each
            /// further page steps by 0.25 * 0.6 = 0.15 nearer or farther.
            /// </summary>
            public static float MaxPageLift = 0.6f;

            // Book
            public static float BookLiftDuration = 0.4f;
            /// <summary>
            /// Units the book rises along Y at full BookLiftProgress. It takes BookLiftDuration
            /// seconds of selection to reach full lift and the same time to drop back.
            /// </summary>
            public static float BookLiftDistance = 2.0f;

            // Book
            public const string BookOpenAnimName = "Open";
            /// <summary>
            /// Keys into AnimationDictionary. SetBookAnimations builds all five clips from one
            /// animation file with different start and end windows, so the page clips are slices of
            /// the same timeline as the cover's "Open".
            /// </summary>
            public const string PageFlipAnimName = "PageFlip";
            public const string PageFlipOpenAnimName = "OpenToPageFlip";
            public const string PageLiftAnimName = "PageLift";
            public const string PageOpenToLiftAnimName = "OpenToPageLift";

            /// <summary>
            /// Speed forced onto pages that are still flipping forward while the book closes, so
            /// that they run back toward the right-hand side.
            /// </summary>
            static float PageCloseFlipSpeed = -1.0f;
            /// <summary>
            /// Length of the tail of the flip clip that UpdatePageClosing treats as "about done".
            /// The cutoff is max(flipEnd - 0.333, flipStart).
            /// </summary>
            public const float PageFlipTimeInterval = 0.333f;

            // Info
            public readonly string BookName;
            public readonly string ModelName;
            public readonly string TextureName;
            public readonly string PreviewFrameTextureName;
            public readonly float TitleLocation;    // The normalized location of the book title baseline
            public readonly float QuoteLocation;    // The starting normalized location of the book quote
            public readonly Color QuoteColor;       // The color that will be used to render the quote text
            /// <summary>
            /// Base transform from CreateBooks. ApplyTransform applies it before the layout
            /// transform, so CurrentTransform = CanonicalTransform * layout.
            /// </summary>
            public readonly Matrix CanonicalTransform;
            /// <summary>
            /// Copied from CurrentRelativeTransform by SetBooksToRestPosition after each frame's
            /// layout. UpdateModelTransforms lifts the book from this Y, so the lift never builds
            /// up across frames.
            /// </summary>
            public Matrix RestTransform;
            /// <summary>
            /// Layout-only transform, without CanonicalTransform. The glow and the lock icon are
            /// placed from it.
            /// </summary>
            public Matrix CurrentRelativeTransform;
            public Matrix CurrentTransform;

            /// <summary>
            /// Chosen lazily by SetupStackedBooksScene. A value of exactly 0 counts as "not chosen
            /// yet" and is drawn again on the next layout.
            /// </summary>
            public float RandomOffset;
            public float RandomAngleOffset;

            //
            // Accessors
            //
            public int CurrentPageIndex { get; private set; }

            /// <summary>
            /// Wraps forward: with 5 pages and current page 4, this is 0. Like PrevPageIndex, it
            /// divides by Pages.Count, which is 0 until InitVisuals creates the pages.
            /// </summary>
            public int NextPageIndex
            {
                get
                {
                    return ( this.CurrentPageIndex + 1 ) % Pages.Count;
                }
            }

            /// <summary>
            /// Adds Count before taking the modulo so the result is never negative: with 5 pages
            /// and current page 0, it gives (0 - 1 + 5) % 5 = 4.
            /// </summary>
            public int PrevPageIndex
            {
                get
                {
                    return ( this.CurrentPageIndex - 1 + Pages.Count ) % Pages.Count;
                }
            }

            /// <summary>
            /// Changes only inside Book, through DoOpen, CloseBook, SetAnimState and the checks in
            /// UpdateOpeningAndClosing.
            /// </summary>
            public EAnimStatus AnimStatus { get; private set; }
            /// <summary>
            /// Set by OpenBook and consumed by UpdateOpeningAndClosing once the status is Closed.
            /// CloseBook, SetAnimState and DoOpen clear it. LibraryScene.Update also treats a
            /// Closed book with this set as about to show its current page.
            /// </summary>
            public bool bOpenQueued { get; private set; }

            // Components
            public Model ModelAsset;
            /// <summary>
            /// Cover proxy. It shows every mesh of ModelAsset except those whose names start with
            /// "Page_", which the page proxies show instead.
            /// </summary>
            public SkinnedModelControlProxy BookModel;
            /// <summary>
            /// Created with capacity 5. InitVisuals fills it up to Capacity, so the page count is
            /// fixed by this constructor argument.
            /// </summary>
            public DynamicArray<BookPage> Pages;
            /// <summary>
            /// Eased by UpdateShaderParameters at 0.25 per second toward 0.30 while the book is
            /// selected and toward 0 otherwise. Starting from 0, it reaches the 0.30 cap after 1.2
            /// seconds of selection.
            /// </summary>
            public float InkwashAlpha;
            OcclusionGlow Glow;
            /// <summary>
            /// Created on demand by UpdateDecals for locked books and destroyed again once the book
            /// has playable levels.
            /// </summary>
            PolygonListControlProxy LockIcon;

            /// <summary>
            /// Keyed by AnimationEntry.Name. AddToAnimDictionary uses Dictionary.Add, so
            /// registering the same name twice throws ArgumentException.
            /// </summary>
            public Dictionary<string, AnimationEntry> AnimationDictionary;

            // UI
            public ELibrarySceneType LibrarySceneType;
            public bool bCloseZoom;
            LibraryScene LibScene;

            // Internal state
            public float QueuedOpenSpeed;
            /// <summary>
            /// Target speed magnitude the cover eases toward, negated, in UpdateClosing. Set by
            /// CloseBook and SetAnimState.
            /// </summary>
            float ClosingSpeed;

            // UI
            public float BookLiftProgress;

            // NOTE: These are set by the library scene
            public static float BookWidth;
            /// <summary>
            /// Set once by CreateBooks for all books. SetupStackedBooksScene uses BookWidth as the
            /// vertical step between stacked books.
            /// </summary>
            public static float BookHeight;

            /// <summary>
            /// Fills in defaults: a TitleLocation or QuoteLocation of exactly 0 becomes 0.1 or 0.5.
            /// The glow is created in the scene at once, but the cover and page models wait for
            /// InitVisuals, after the model asset and animations have streamed in.
            /// </summary>
            public Book( LibraryScene libScene, BookDef def, Matrix initialTransform )
            {
                this.BookName = def.Name;
                this.ModelName = string.IsNullOrWhiteSpace( def.ModelName ) ? DefaultBookModelName : def.ModelName;
                this.TextureName = def.TextureName;
                this.PreviewFrameTextureName = def.FrameTextureName;
                this.TitleLocation = ( def.TitleLocation != 0.0f ) ? def.TitleLocation : 0.1f;
                this.QuoteLocation = ( def.QuoteLocation != 0.0f ) ? def.QuoteLocation : 0.5f;
                this.QuoteColor = ( def.QuoteColor );

                this.CanonicalTransform = initialTransform;
                this.CurrentTransform = initialTransform;
                this.CurrentRelativeTransform = Matrix.Identity;
                this.ModelAsset = null;
                this.BookModel = null;
                this.Pages = new DynamicArray<BookPage>( 5 );
                this.Glow = new OcclusionGlow( 16, 0.0f, new Vector2( 6.0f ), Color.White, true, true );
                this.Glow.Create( libScene.Scene );
                this.AnimationDictionary = new Dictionary<string, AnimationEntry>();
                this.AnimStatus = EAnimStatus.Closed;

                this.LibScene = libScene;
            }

            public void AddToAnimDictionary( AnimationEntry anim )
            {
                this.AnimationDictionary.Add( anim.Name, anim );
            }

            //
            // Lifecycle
            //
            public void Destroy()
            {
                // Releases the cover, every page model, the glow and the lock icon. Render targets
                // stay in the static pools, and the Pages array keeps its entries.
                this.DestroyModel( ref this.BookModel );
                for ( int i = 0; i < this.Pages.Count; ++i )
                {
                    this.Pages[ i ].Destroy();
                }

                if ( Glow != null )
                {
                    Glow.Destroy();
                    Glow = null;
                }

                if ( LockIcon != null )
                {
                    LockIcon.Destroy();
                    LockIcon = null;
                }
            }

            /// <summary>
            /// Takes the field by ref so that the caller's field is nulled after the proxy is
            /// destroyed.
            /// </summary>
            void DestroyModel( ref SkinnedModelControlProxy model )
            {
                if ( model != null )
                {
                    model.Destroy();
                    model = null;
                }
            }

            /// <summary>
            /// Needs ModelAsset and the "Open" and "PageLift" clips in AnimationDictionary.
            /// InitBook calls it only after both are ready. The loop starts at the current count
            /// and runs to Capacity, so the first call creates 5 pages, all hidden, each starting
            /// on the PageLift clip.
            /// </summary>
            public void InitVisuals( Scene scene )
            {
                Logger.Assert( null == this.BookModel, "Tried to create book model more than once", false );
                this.BookModel = CreateBookModel( scene, this.ModelAsset, this.AnimationDictionary[BookOpenAnimName], this.TextureName );

                Logger.Assert( 0 == this.Pages.Count, "Tried to create book pages more than once", false );
                for ( int i = this.Pages.Count; i < this.Pages.Capacity; ++i )
                {
                    var model = CreatePageModel( scene, this.ModelAsset, this.AnimationDictionary[PageLiftAnimName], this.TextureName );
                    var newPage = new BookPage( i, model );
                    this.Pages.Add( newPage );
                }
            }

            /// <summary>
            /// Builds the cover proxy with a single skeletal layer whose node keeps its last frame,
            /// so the cover holds its final pose after the clip ends. One Material instance is
            /// shared by every mesh, so any parameter set on Materials[0] reaches all of them. The
            /// cover texture comes from textureName; when that is blank, it comes from the first
            /// mesh's first effect if that effect is a SkinnedEffect or BasicEffect, and otherwise
            /// SpriteTexture stays unset.
            /// </summary>
            static SkinnedModelControlProxy CreateBookModel( Scene scene, Model modelAsset, AnimationEntry anim, string textureName )
            {
                Logger.Assert( null != anim, "Tried to create book model without an animation", false );

                SkinnedModelControlProxy bookModel = new SkinnedModelControlProxy( scene, modelAsset );
                bookModel.LocalBoundingSphere.Radius *= 2.0f;
                bookModel.bFlattenTo2D = false;

                AnimationStackSkeletal animData = new AnimationStackSkeletal();
                bookModel.AnimStack = animData;

                {
                    animData.Layers.Add( new AnimationLayer( typeof( AnimFilterNodeSkeletal ), 1 ) );

                    AnimFilterNode bookAnimNode = animData.Layers[ 0 ].Nodes[ 0 ];
                    bookAnimNode.bRetainLastFrame = true;

                    AnimFilterNodeSkeletal bookSKNode = (AnimFilterNodeSkeletal)bookAnimNode;
                    bookSKNode.Init( anim );
                }

                var mat = new Material();
                mat.Effect = "SkinnedModel.fx";
                mat.Technique = "OpaqueBookTechnique";
                SetInkwashShaderParams( mat, 0.0f );
                mat.bTransparent = false;

                if ( !string.IsNullOrWhiteSpace( textureName ) )
                {
                    mat.SetTextureParameter( "SpriteTexture", textureName );
                }
                else
                {
                    var effect = modelAsset.Meshes[ 0 ].Effects[ 0 ];
                    var skinnedEffect = effect as SkinnedEffect;
                    var basicEffect = effect as BasicEffect;

                    if ( skinnedEffect != null )
                    {
                        mat.SetTextureParameter( "SpriteTexture", skinnedEffect.Texture );
                    }
                    else if ( basicEffect != null )
                    {
                        mat.SetTextureParameter( "SpriteTexture", basicEffect.Texture );
                    }
                }

                bookModel.Materials = new Material[ modelAsset.Meshes.Count ];

                for ( int i = 0; i < bookModel.Materials.Length; ++i )
                {
                    bookModel.Materials[ i ] = mat;

                    // Hides the page meshes on the cover proxy. CreatePageModel does the opposite,
                    // so the two proxies split one asset between them.
                    if ( modelAsset.Meshes[ i ].Name.StartsWith( "Page_" ) )
                    {
                        bookModel.MeshVisibility[ i ] = false;
                    }
                }

                return bookModel;
            }

            /// <summary>
            /// Same construction as CreateBookModel but with the page technique. The proxy starts
            /// invisible and shows only meshes named "Page_...". UpdatePageVisibility, DoOpen and
            /// the other visibility code switch it on once the book opens.
            /// </summary>
            static SkinnedModelControlProxy CreatePageModel( Scene scene, Model modelAsset, AnimationEntry anim, string textureName )
            {
                Logger.Assert( null != anim, "Tried to create page model without an animation", false );

                SkinnedModelControlProxy pageModel = new SkinnedModelControlProxy( scene, modelAsset );
                pageModel.LocalBoundingSphere.Radius *= 2.0f;
                pageModel.bFlattenTo2D = false;
                pageModel.bVisible = false;

                AnimationStackSkeletal animData = new AnimationStackSkeletal();
                pageModel.AnimStack = animData;

                {
                    animData.Layers.Add( new AnimationLayer( typeof( AnimFilterNodeSkeletal ), 1 ) );

                    AnimFilterNode pageAnimNode = animData.Layers[ 0 ].Nodes[ 0 ];
                    pageAnimNode.bRetainLastFrame = true;

                    AnimFilterNodeSkeletal pageSKNode = (AnimFilterNodeSkeletal)pageAnimNode;
                    pageSKNode.Init( anim );
                }

                var mat = new Material();
                mat.Effect = "SkinnedModel.fx";
                mat.Technique = "OpaquePageTechnique";
                mat.bTransparent = false;

                if ( !string.IsNullOrWhiteSpace( textureName ) )
                {
                    mat.SetTextureParameter( "SpriteTexture", textureName );
                }
                else
                {
                    var effect = modelAsset.Meshes[ 0 ].Effects[ 0 ];
                    var skinnedEffect = effect as SkinnedEffect;
                    var basicEffect = effect as BasicEffect;

                    if ( skinnedEffect != null )
                    {
                        mat.SetTextureParameter( "SpriteTexture", skinnedEffect.Texture );
                    }
                    else if ( basicEffect != null )
                    {
                        mat.SetTextureParameter( "SpriteTexture", basicEffect.Texture );
                    }
                }
                SetInkwashShaderParams( mat, 0.0f );

                pageModel.Materials = new Material[ modelAsset.Meshes.Count ];

                for ( int i = 0; i < pageModel.Materials.Length; ++i )
                {
                    pageModel.Materials[ i ] = mat;

                    if ( !modelAsset.Meshes[ i ].Name.StartsWith( "Page_" ) )
                    {
                        pageModel.MeshVisibility[ i ] = false;
                    }
                }

                return pageModel;
            }

            /// <summary>
            /// Converts the page region to 0..1 space for the shader. pageMin is (1390, 1014) /
            /// 2048, about (0.679, 0.495). pageMax is about (0.997, 0.997). uvScale is 1 / (0.318,
            /// 0.502), about (3.141, 1.992), the same scale ComputeSecondaryTextureTransform uses.
            /// UpdateLightingShaderParameters calls this again every frame to push the current
            /// InkwashAlpha.
            /// </summary>
            static void SetInkwashShaderParams( Material mat, float inkwashAlpha )
            {
                mat.SetTextureParameter( "InkwashTexture", BookNoiseTextureName );

                var pageMin = BookPage.TexcoordsTL / 2048.0f;
                var pageMax = BookPage.TexcoordsBR / 2048.0f;
                var uvScale = new Vector2( 1.0f ) / ( pageMax - pageMin );
                mat.SetVectorParameter( "PageTexcoordParams", new Vector4(pageMin.X, pageMin.Y, uvScale.X, uvScale.Y ) );

                mat.SetFloatParameter( "InkwashAlpha", inkwashAlpha );
            }

            /// <summary>
            /// The glow sits 1 unit along X and -3 units along Z in the layout frame. It follows
            /// CurrentRelativeTransform, not CurrentTransform, so CanonicalTransform's scale and
            /// rotation do not apply to it.
            /// </summary>
            public void ApplyTransform( Matrix xform )
            {
                this.CurrentRelativeTransform = xform;
                this.CurrentTransform = this.CanonicalTransform * xform;

                if ( this.Glow != null )
                {
                    this.Glow.SetTransform( 
						Matrix.CreateTranslation( 1.0f, 0.0f, -3.0f ) * 
						this.CurrentRelativeTransform
						);
                }
            }

            /// <summary>
            /// Runs after UpdateAnimation each frame, so page depths are computed from freshly
            /// advanced clip times. Every page first copies the book transform. Then the current
            /// page and the runs of pages on either side of it are pushed along pageBacking by
            /// depths eased toward targets. Finally each page's sort order is set from its depth so
            /// that pages nearer the camera draw later.
            /// </summary>
            private void UpdateModelTransforms( Matrix cameraBaseTransform, float deltaTime )
            {
                // Apply the book lifting factor
                {
                    Vector3 debugTrans = this.CurrentRelativeTransform.Translation;

                    // The same blend as SmoothCurve. At progress 0.5, it gives 0.25 + (0.707 -
                    // 0.25) * 0.5, about 0.479, so the book sits about 0.96 units above its rest
                    // Y. Progress 0 and 1 give 0 and 1.
                    var liftedDistance = MiscMath.Lerp( BookLiftProgress * BookLiftProgress, (float)Math.Sqrt( (double)BookLiftProgress ), BookLiftProgress );
                    debugTrans.Y = this.RestTransform.Translation.Y + liftedDistance * BookLiftDistance;

                    var translationDelta = debugTrans - this.CurrentRelativeTransform.Translation;
                    // Only the Y of the translation changes. X and Z stay as the layout left them,
                    // and the rest Y comes from RestTransform.
                    this.ApplyTransform( this.CurrentRelativeTransform * Matrix.CreateTranslation( translationDelta ) );
                }

                this.BookModel.Transform = this.CurrentTransform;

                // The negated camera forward vector, so a larger depth offset moves a page back
                // along the viewing direction toward the camera.
                var pageBacking = -cameraBaseTransform.Forward;

                // Reads the PageLift clip's start and the PageFlip clip's end. halfAnim is the
                // midpoint of that span and liftRange its length, floored at 0.001 so that later
                // comparisons never work against zero.
                var openAnim = this.AnimationDictionary[PageLiftAnimName];
                var liftAnim = this.AnimationDictionary[PageFlipAnimName];

                float openStart = openAnim.GetStartTime();
                float liftEnd = liftAnim.GetEndTime();

                float liftRange = Math.Max( liftEnd - openStart, 0.001f );

                float halfAnim = ( openStart + liftEnd ) * 0.5f;

                const float pageLiftSkew = 0.0f;

                /////
                //// Adjust the X location of all of the pages
                ///

                // Warp into position over a few frames
                var adjust = MiscMath.Clamp( deltaTime * 10.0f, 0.0f, 1.0f );

                // Before this loop, adjust is clamp(deltaTime * 10, 0, 1): at 0.016 s, each
                // visible page moves 16% of the way to its target per frame. Hidden pages get a
                // depth of 0 here so that they start from the book surface when they reappear.
                for ( int i = 0; i < this.Pages.Count; ++i )
                {
                    var model = this.Pages[ i ].Model;
                    model.Transform = this.CurrentTransform;

                    if ( !model.bVisible )
                    {
                        this.Pages.Data[ i ].CurrentDepthOffset = 0.0f;
                    }
                }

                // Figure out where the open page goes
                float maxSkew = MaxPageLift * 0.5f + pageLiftSkew;
                // A hidden current page snaps straight to the 0.3 target. A visible one eases
                // toward it.
                float adjustSpeedFactor = this.Pages[ this.CurrentPageIndex ].Model.bVisible ? adjust : 1.00f;
                float depthOffset = MiscMath.Lerp( this.Pages[ this.CurrentPageIndex ].CurrentDepthOffset, maxSkew, adjustSpeedFactor );
                Vector3 difference = this.CurrentTransform.Translation + pageBacking * depthOffset;
                this.Pages[ this.CurrentPageIndex ].Model.Transform.Translation = difference;
                this.Pages.Data[ this.CurrentPageIndex ].CurrentDepthOffset = depthOffset;

                {
                    // The next loop walks forward from NextPageIndex until it meets a hidden page
                    // or a page whose clip time is past the page before it. Each step moves dist
                    // by 0.25 from 0.5. Starting at 0.5, the first page stepping outward gets dist
                    // 0.75 and target depth 0.45, and a page stepping inward gets 0.25 and depth
                    // 0.15.
                    float currAnim, nextAnim, dist;
                    var currentPage = this.Pages[ this.CurrentPageIndex ];
                    {
                        var anim = currentPage.GetAnimNode();
                        currAnim = anim.AnimationTime;
                        dist = 0.5f;
                    }

                    const float dropOffDistance = 0.25f;

                    // Figure out where the next pages go
                    for ( int nextPageIndex = this.NextPageIndex; nextPageIndex != this.CurrentPageIndex; nextPageIndex = ( nextPageIndex + 1 ) % this.Pages.Count )
                    {
                        BookPage nextPage = this.Pages[ nextPageIndex ];
                        {
                            nextAnim = nextPage.GetAnimNode().AnimationTime;

                            // Stops at the first hidden page or at a page further along the clip
                            // than the previous one, so only the contiguous run of visible pages
                            // gets new depths.
                            if ( !this.Pages[ nextPageIndex ].Model.bVisible || nextAnim > currAnim )
                            {
                                break;
                            }

                            // A page closer to the clip midpoint than the page before it, or more
                            // than half of liftRange away from it in time, steps outward.
                            // Otherwise it steps inward.
                            bool bFirstHalf = Math.Abs( nextAnim - halfAnim ) + 0.001f < Math.Abs( currAnim - halfAnim );
                            bool bSourceSlowOfMove = Math.Abs( ( nextAnim - currAnim ) ) > liftRange * 0.5f;

                            if ( bFirstHalf || bSourceSlowOfMove )
                            {
                                dist += dropOffDistance;
                            }
                            else
                            {
                                dist -= dropOffDistance;
                            }
                        }

                        float destDist = dist * MaxPageLift + pageLiftSkew;
                        float rateMod = nextPage.Model.bVisible ? adjust : 1.00f;
                        float depth = MiscMath.Lerp( this.Pages[ nextPageIndex ].CurrentDepthOffset, destDist, rateMod );
                        Vector3 nextDifference = this.CurrentTransform.Translation + pageBacking * depth;
                        this.Pages[ nextPageIndex ].Model.Transform.Translation = nextDifference;
                        this.Pages.Data[ nextPageIndex ].CurrentDepthOffset = depth;
                        currAnim = nextAnim;
                    }

                    // Figure out where the prev pages go
                    dist = 0.5f;
                    // The backward walk restarts from the current page with dist 0.5 and mirrors
                    // the forward walk. It stops at a hidden page or at a page whose time is less
                    // than the page before it.
                    var prevPage = this.Pages[ this.CurrentPageIndex ];
                    currAnim = prevPage.GetAnimNode().AnimationTime;

                    for ( int prevPageIndex = this.PrevPageIndex; prevPageIndex != this.CurrentPageIndex; prevPageIndex = ( prevPageIndex - 1 + this.Pages.Count ) % this.Pages.Count )
                    {
                        BookPage previousPage = this.Pages[ prevPageIndex ];
                        {
                            nextAnim = previousPage.GetAnimNode().AnimationTime;
                            if ( !this.Pages[ prevPageIndex ].Model.bVisible || nextAnim < currAnim )
                            {
                                break;
                            }

                            bool bFirstHalf = Math.Abs( nextAnim - halfAnim ) <= 0.001f + Math.Abs( currAnim - halfAnim );
                            bool bSourceSlowOfMove = Math.Abs( ( nextAnim - currAnim ) ) > liftRange * 0.5f;

                            if ( bFirstHalf || bSourceSlowOfMove )
                            {
                                dist += dropOffDistance;
                            }
                            else
                            {
                                dist -= dropOffDistance;
                            }
                        }

                        float destDist = dist * MaxPageLift + pageLiftSkew;
                        float rateMod = this.Pages[ prevPageIndex ].Model.bVisible ? adjust : 1.00f;
                        float depth = MiscMath.Lerp( this.Pages[ prevPageIndex ].CurrentDepthOffset, destDist, rateMod );
                        Vector3 nextDifference = this.CurrentTransform.Translation + pageBacking * depth;
                        this.Pages[ prevPageIndex ].Model.Transform.Translation = nextDifference;
                        this.Pages.Data[ prevPageIndex ].CurrentDepthOffset = depth;
                        currAnim = nextAnim;
                    }

                    /////
                    //// Adjust the Z ordering so the later pages overlap the earlier pages
                    /// (Note that this mimics the skin weights)
                    //
                    float backIndexDist = 0.99f * dropOffDistance * MaxPageLift;
                    // backIndexDist is 0.99 * 0.25 * 0.6 = 0.1485, a little under one depth step.
                    // A depth of 0.3 gives order (int)(-2.02) = -2 and SortOrder 48, 0.45 gives
                    // 47, and 0.15 gives 49. A depth of 0 gives 50.
                    for ( int i = 0; i < this.Pages.Count; ++i )
                    {
                        int order = (int)( -this.Pages.Data[ i ].CurrentDepthOffset / backIndexDist );
                        this.Pages[ i ].Model.RenderFlags.SortOrder = 50 + order;
                    }
                }
            }

            public bool IsOpenOrOpening()
            {
                return ( EAnimStatus.Open == AnimStatus ) || ( EAnimStatus.Opening == AnimStatus );
            }

            public bool IsClosedOrClosing()
            {
                return ( EAnimStatus.Closed == AnimStatus ) || ( EAnimStatus.Closing == AnimStatus );
            }

            /// <summary>
            /// Only queues the open. DoOpen runs from UpdateOpeningAndClosing once the status is
            /// Closed, so a book that is still closing opens after it finishes.
            /// </summary>
            public void OpenBook( float speed )
            {
                if ( EAnimStatus.Open == AnimStatus || EAnimStatus.Opening == AnimStatus )
                {
                    return;
                }

                bOpenQueued = true;
                QueuedOpenSpeed = speed;
            }

            /// <summary>
            /// Plays the cover clip from its current time. The open sound plays only when that time
            /// is under 0.2, so a reopen from a half-open pose is silent. The page before the
            /// current one flips with the cover at 3.25 times the speed (0.8125 when the speed is
            /// 0.25) and shows no texture. The current page lifts with a freshly grabbed target.
            /// The next page is parked at the start of PageLift, and finally the current target is
            /// sent to the simulation thread.
            /// </summary>
            private void DoOpen( float speed )
            {
                Logger.Assert( EAnimStatus.Closed == AnimStatus, "Opening a book that is not fully closed", false );
                bOpenQueued = false;
                AnimStatus = EAnimStatus.Opening;

                GetAnimNode().Play( AnimationDictionary[BookOpenAnimName], speed, false );
                if ( this.GetAnimNode().AnimationTime < 0.2f )
                {
                    Sounds.PlayRandomSound( "bookopen", 1.0f );
                }

                // The side that's hidden from bookcover
                int leftPageIndex = (this.CurrentPageIndex - 1 + this.Pages.Count) % this.Pages.Count;
                this.Pages.Data[ leftPageIndex ].PlayAnimation( PageFlipOpenAnimName, speed * 3.25f, this.AnimationDictionary, true );
                this.UpdateTexturingShaderParameters( this.Pages.Data[ leftPageIndex ].Model, BookPage.NoTexturePageTransform, BookPage.NoTexturePageTransform );
                this.Pages.Data[ leftPageIndex ].RenderTarget = null;
                this.Pages.Data[ leftPageIndex ].Model.bVisible = true;

                // The side that's hidden from player
                this.Pages.Data[ CurrentPageIndex ].PlayAnimation( PageOpenToLiftAnimName, speed, this.AnimationDictionary, true );
                this.Pages.Data[ CurrentPageIndex ].RenderTarget = BookPage.GrabNextRenderTarget( this.LibScene );
                this.UpdateTexturingShaderParameters( this.Pages.Data[ CurrentPageIndex ].Model, BookPage.ComputeSecondaryTextureTransform( true ), BookPage.NoTexturePageTransform );
                this.Pages.Data[ CurrentPageIndex ].Model.bVisible = true;

                SetPreviousPageBacksideTextureTransform();

                // The side that's not animating currently
                var nextPageIndex = ( this.CurrentPageIndex + 1 ) % this.Pages.Count;
                this.Pages[ nextPageIndex ].SeekAnimationTime( PageLiftAnimName, 0.0f, AnimationDictionary );

                InformSimThreadOfRenderTarget();
            }

            /// <summary>
            /// Always clears a queued open, even when the book is already closed or closing, so a
            /// pending open cannot fire later. The real work is spread over frames by
            /// UpdateClosing.
            /// </summary>
            public void CloseBook( float speed )
            {
                bOpenQueued = false;
                QueuedOpenSpeed = 0.0f;

                if ( EAnimStatus.Closed == AnimStatus || EAnimStatus.Closing == AnimStatus )
                {
                    return;
                }

                var openAnim = AnimationDictionary[BookOpenAnimName];
                if ( this.GetAnimNode().AnimationTime > 0.8f * openAnim.GetStartTime() )
                {
                    Sounds.PlayRandomSound( "bookclose", 1.0f );
                }

                AnimStatus = EAnimStatus.Closing;

                // KLUDGE: We don't need to negate the right-hand book close speeds
                // because the way we hand authored the closing animation,
                // the right-hand book starts off with an inverted timeline anyway.
                ClosingSpeed = speed;
            }

            /// <summary>
            /// Called by UpdateClosing every frame while the book is closing. First it sends any
            /// visible page that is mid-flip and no earlier than the cover back toward the right
            /// side at PageCloseFlipSpeed. It then sets the page after a just-flipped page onto a
            /// slow reverse lift. If no page has reached the cutoff, it finishes one flip through
            /// FlipPagePrev.
            /// </summary>
            private void UpdatePageClosing()
            {
                // If there are any pages left facing forward,
                // however briefly, make them close faster

                var flipAnim = AnimationDictionary[PageFlipAnimName];
                float flipStart = flipAnim.GetStartTime();
                float flipEnd = flipAnim.GetEndTime();

                // Drop off all pages that haven't closed by here.
                // This means the flip didn't go fast enough
                bool bSomePageIdle = false;
                float cutoff = Math.Max( flipEnd - PageFlipTimeInterval, flipStart );

                // Clamp flippage
                AnimFilterNode currentPageAnim = this.GetAnimNode();
                // This is the cover's clip time, not a page's. Page times are compared with it to
                // decide which pages are ahead of the cover.
                float currentTime = currentPageAnim.AnimationTime;

                for ( int i = 0; i < this.Pages.Count; ++i )
                {
                    if ( this.Pages[ i ].Model.bVisible )
                    {
                        BookPage page = this.Pages[ i ];
                        var pageNode = page.GetAnimNode();

                        if ( !StringHelpers.AreStringsEqualIgnoreCase( pageNode.AnimationName, PageFlipAnimName ) &&
                            !StringHelpers.AreStringsEqualIgnoreCase( pageNode.AnimationName, PageFlipOpenAnimName ) )
                        {
                            continue;
                        }

                        // Skips pages that have stopped, or whose time is outside [flipStart,
                        // flipEnd), with a 0.0001 tolerance at each end.
                        if ( 0.0f == pageNode.AnimationSpeed ||
                            pageNode.AnimationTime < flipStart - 0.0001f ||
                            pageNode.AnimationTime > flipEnd - 0.0001f )
                        {
                            continue;
                        }

                        // Any page in the last 0.333 of the flip sets this flag. UpdatePageClosing
                        // then returns before forcing a further flip, so only one page is finished
                        // at a time.
                        if ( pageNode.AnimationTime >= cutoff )
                        {
                            bSomePageIdle = true;
                        }

                        if ( pageNode.AnimationSpeed > PageCloseFlipSpeed &&
                            pageNode.AnimationTime >= currentTime )
                        {
                            // Renames the node's clip to PageFlip as well, because a page still on
                            // OpenToPageFlip would otherwise keep that clip's name.
                            pageNode.AnimationSpeed = PageCloseFlipSpeed;
                            pageNode.AnimationName = PageFlipAnimName;
                        }
                    }
                }

                // Prep the next pages for flip
                for ( int pageIndex = 0; pageIndex < this.Pages.Count; ++pageIndex )
                {
                    if ( this.Pages[ pageIndex ].Model.bVisible )
                    {
                        BookPage page = this.Pages[ pageIndex ];
                        var pageNode = page.GetAnimNode();

                        if ( pageNode.AnimationTime <= flipStart + 0.001f )
                        {
                            var prevFlipPagIndex = ( pageIndex - 1 + this.Pages.Count ) % this.Pages.Count;

                            if ( this.Pages[ prevFlipPagIndex ].Model.bVisible )
                            {
                                var flipPag = this.Pages[ prevFlipPagIndex ];
                                var prevPagNode = flipPag.GetAnimNode();

                                float diff = Math.Abs( prevPagNode.AnimationTime - pageNode.AnimationTime );
                                // The page is replayed on PageLift at -0.1 only when the page
                                // before it is within 20% of the flip length in time, that is when
                                // the two would overlap.
                                if ( diff < ( flipEnd - flipStart ) * 0.2f )
                                {
                                    BookPage lastPageLiftAnim = this.Pages[ pageIndex ];
                                    lastPageLiftAnim.PlayAnimation( PageLiftAnimName, -1.0f * 0.1f, AnimationDictionary, false );
                                }
                            }
                        }
                    }
                }

                if ( bSomePageIdle )
                {
                    return;
                }

                // Find the page that's furthest along its flip animation.
                // Instruct it to finish doing so quickly.
                int fastestPageIndex = -1;
                for ( int page = 0; page < this.Pages.Count; ++page )
                {
                    if ( this.Pages[ page ].Model.bVisible )
                    {
                        BookPage anotherPage = this.Pages[ page ];
                        var flipPageNode = anotherPage.GetAnimNode();

                        // fastestPageIndex only decides whether FlipPagePrev runs. That method
                        // works from CurrentPageIndex, not from the page found here.
                        if ( flipPageNode.AnimationTime > flipStart && flipPageNode.AnimationSpeed > PageCloseFlipSpeed )
                        {
                            var nextPageIndex = ( page + 1 ) % this.Pages.Count;
                            if ( this.Pages[ nextPageIndex ].Model.bVisible )
                            {
                                var nextFlipPageNode = this.Pages[ nextPageIndex ].GetAnimNode();
                                if ( nextFlipPageNode.AnimationTime > cutoff )
                                {
                                    // The page in front of this one is not done flipping yet. Don't finish flipping this page
                                    continue;
                                }
                            }

                            fastestPageIndex = page;
                            break;
                        }
                    }
                }

                // Force the flip to end
                if ( fastestPageIndex >= 0 )
                {
                    FlipPagePrev();
                }
            }

            /// <summary>
            /// Clears any queued open and jumps straight to the given status and cover time. Page
            /// animations are not touched. ClosingSpeed is reset only when forcing Closed, or
            /// Closing from an open or opening book, so UpdateClosing has a speed to ease toward.
            /// </summary>
            public void SetAnimState( EAnimStatus status, float animTime )
            {
                bOpenQueued = false;
                QueuedOpenSpeed = 0.0f;

                if ( ( EAnimStatus.Closed == status ) || ( EAnimStatus.Closing == status && this.IsOpenOrOpening() ) )
                {
                    ClosingSpeed = LibraryScene.BookCloseSpeed;
                }

                AnimStatus = status;
                GetAnimNode().AnimationTime = animTime;
            }

            /// <summary>
            /// Hiding hides every page and zeroes the glow. Showing turns on only the current,
            /// previous and next pages, 3 of the 5, and leaves the others in whatever state they
            /// were in.
            /// </summary>
            public void SetVisibility( bool bVisible )
            {
                BookModel.bVisible = bVisible;

                if ( !bVisible )
                {
                    for ( int i = 0; i < this.Pages.Count; ++i )
                    {
                        this.Pages[ i ].Model.bVisible = bVisible;
                    }

                    if ( Glow != null )
                    {
                        this.Glow.GlowColor.A = 0;
                        this.Glow.UpdateGlow( 0.0f );
                    }
                }
                else
                {
                    this.Pages[ CurrentPageIndex ].Model.bVisible = bVisible;
                    this.Pages[ PrevPageIndex ].Model.bVisible = bVisible;
                    this.Pages[ NextPageIndex ].Model.bVisible = bVisible;
                }
            }

            /// <summary>
            /// When the book is Closed, the current page grabs a target before the index check,
            /// even if the index does not change. When it is open or opening, the new current page
            /// also grabs a target, while the old page keeps its own until the pool finds it
            /// unused. Unless the book is closing, the front transform is set on the new page and
            /// the simulation thread is told about the new target. The backside mapping of the
            /// previous page is always refreshed.
            /// </summary>
            public void SetCurrentPageIndex( int index )
            {
                if ( EAnimStatus.Closed == AnimStatus )
                {
                    Pages.Data[ CurrentPageIndex ].RenderTarget = BookPage.GrabNextRenderTarget( this.LibScene );
                }

                if ( index == CurrentPageIndex )
                {
                    return;
                }

                CurrentPageIndex = index;

                if ( EAnimStatus.Open == AnimStatus || EAnimStatus.Opening == AnimStatus )
                {
                    Pages.Data[ CurrentPageIndex ].RenderTarget = BookPage.GrabNextRenderTarget( this.LibScene );
                    if ( !LibraryScene.bGameActive )
                    {
                        Pages.Data[ CurrentPageIndex ].Model.bVisible = true;
                    }
                }

                // Adjust the transform of the SecondaryTexture
                if ( EAnimStatus.Closing != AnimStatus )
                {
                    var texTransform = BookPage.ComputeSecondaryTextureTransform( true );

                    var model = Pages[ CurrentPageIndex ].Model;
                    for ( int i = 0; i < model.Materials.Length; ++i )
                    {
                        var mat = model.Materials[ i ];
                        mat.SetMatrixParameter( "SecondaryTextureTransform", texTransform );
                    }
                }

                // Adjust the transform of the BacksideSecondaryTexture
                SetPreviousPageBacksideTextureTransform();

                if ( EAnimStatus.Closing != AnimStatus )
                {
                    InformSimThreadOfRenderTarget();
                }
            }

            /// <summary>
            /// Shows the current page's target on the back of the previous page. The mirrored back
            /// transform is used only when that target has the double-page resolution; any other
            /// size gets the no-texture transform. Reading DoublePageRenderTargetPool[0] requires
            /// StaticInit to have run.
            /// </summary>
            private void SetPreviousPageBacksideTextureTransform()
            {
                var pageRenderTarget = Pages[ CurrentPageIndex ].RenderTarget;
                {
                    SkinnedModelControlProxy model = Pages[ PrevPageIndex ].Model;
                    // Outside the game, and unless the book is closing, the previous page is
                    // forced visible so that its back side can show the target.
                    if ( !LibraryScene.bGameActive && EAnimStatus.Closing != AnimStatus )
                    {
                        model.bVisible = true;
                    }
                    SetRenderTargetTexture( model, "BacksideSecondaryTexture", "BacksideSecondaryTextureTransform", pageRenderTarget );

                    Matrix texTransform = BookPage.NoTexturePageTransform;
                    if ( null != pageRenderTarget && 
                         pageRenderTarget.Parameters.ResolutionX == BookPage.DoublePageRenderTargetPool[ 0 ].Parameters.ResolutionX &&
                         pageRenderTarget.Parameters.ResolutionY == BookPage.DoublePageRenderTargetPool[ 0 ].Parameters.ResolutionY )
                    {
                        texTransform = BookPage.ComputeSecondaryTextureTransform( false );
                    }

                    for ( int i = 0; i < model.Materials.Length; ++i )
                    {
                        var mat = model.Materials[ i ];
                        mat.SetMatrixParameter( "BacksideSecondaryTextureTransform", texTransform );
                    }
                }
            }

            /// <summary>
            /// Refuses, returning false, while the cover clip is still running. The forward flip is
            /// started before the index changes, so it plays on the page being left. After the
            /// index moves on, the new current page's depth is zeroed. That page then either lifts
            /// forward, when its time is before the PageLift end or it is idle, or flips back, when
            /// it was caught mid-flip.
            /// </summary>
            public bool FlipPageNext()
            {
                if ( !GetAnimNode().IsIdle() )
                {
                    return false;
                }

                PlayPageFlipAnimation( 1.0f );
                SetCurrentPageIndex( ( this.CurrentPageIndex + 1 ) % this.Pages.Count );

                this.Pages.Data[ this.CurrentPageIndex ].CurrentDepthOffset = 0.0f;

                var openAnim = AnimationDictionary[PageLiftAnimName];
                var flipAnim = this.Pages[ CurrentPageIndex ].GetAnimNode();
                if ( flipAnim.AnimationTime < openAnim.GetEndTime() || flipAnim.IsIdle() )
                {
                    PlayPageLiftAnimation( 1.0f );
                }
                else
                {
                    PlayPageFlipAnimation( -1.0f );
                }

                if ( IsOpenOrOpening() )
                {
                    Sounds.PlayRandomSound( "pageflip", 1.0f );
                }

                return true;
            }

            /// <summary>
            /// Reverses FlipPageNext. If the current page has already left the flip start, it runs
            /// PageFlip backward from its current time; otherwise it drops back on PageLift at
            /// -0.1, except while closing. The index then moves back one, and the new current page
            /// flips backward.
            /// </summary>
            public bool FlipPagePrev()
            {
                if ( !GetAnimNode().IsIdle() )
                {
                    return false;
                }

                var flipAnim = AnimationDictionary[PageFlipAnimName];

                // If the left page is visible, start playing the page flip animation
                {
                    var pageNode = this.Pages[ CurrentPageIndex ].GetAnimNode();
                    if ( pageNode.AnimationTime > flipAnim.GetStartTime() + 0.001f )
                    {
                        this.Pages[ CurrentPageIndex ].PlayAnimation( PageFlipAnimName, 1.0f * -1.0f, this.AnimationDictionary, false );
                    }
                    else if ( EAnimStatus.Closing != AnimStatus )
                    {
                        PlayPageLiftAnimation( 1.0f * -0.1f );
                    }
                }

                // Flip the pages back
                SetCurrentPageIndex( ( this.CurrentPageIndex - 1 + this.Pages.Count ) % this.Pages.Count );

                PlayPageFlipAnimation( -1.0f );

                // In the case of changing the flip mid-flight, make the page return to begin at 1.0 length
                var nextPageIndex = this.PrevPageIndex;
                // The page before the new current one, if it is at or before the flip start, is
                // parked at the end of PageFlip (normalized 1). That puts it on the left-hand side
                // instead of replaying the whole flip.
                var prevPageNode = this.Pages[ nextPageIndex ].GetAnimNode();
                if ( prevPageNode.AnimationTime <= flipAnim.GetStartTime() )
                {
                    this.Pages[ nextPageIndex ].SeekAnimationTime( PageFlipAnimName, 1.0f, AnimationDictionary );
                }

                if ( IsOpenOrOpening() )
                {
                    Sounds.PlayRandomSound( "pageflipreversed", 1.0f );
                }

                return true;
            }

            private void PlayPageFlipAnimation( float speed )
            {
                PlayAnimation( PageFlipAnimName, speed );
            }

            private void PlayPageLiftAnimation( float speed )
            {
                PlayAnimation( PageLiftAnimName, speed );
            }
            
            /// <summary>
            /// Always acts on the current page. Time restarts only when the page's time is outside
            /// the named clip's window, so reversing a flip half-way keeps its time and runs back
            /// from there.
            /// </summary>
            private void PlayAnimation( string name, float speed )
            {
                AnimationEntry anim = AnimationDictionary[name];
                AnimFilterNode commonPanelNode = this.Pages[ this.CurrentPageIndex ].GetAnimNode();

                bool bRestartTime = commonPanelNode.AnimationTime < anim.GetStartTime() || commonPanelNode.AnimationTime > anim.GetEndTime();
                this.Pages[ this.CurrentPageIndex ].PlayAnimation( name, speed, AnimationDictionary, bRestartTime );
            }

            public void InformSimThreadOfRenderTarget()
            {
                // Sends the current page's target, which may be null, from the render thread to
                // the simulation thread under the name "PageRenderTarget". SelectBook, DoOpen and
                // SetCurrentPageIndex send it whenever the target may have changed.
                var msg = new GenericMessage( "PageRenderTarget", Pages[ CurrentPageIndex ].RenderTarget, EThreadID.Render, EThreadID.Simulation, false );
                ThreadMessageManager.GetManager().SendMessage( msg );
            }

            /// <summary>
            /// Idle only when the cover clip and every page clip report idle.
            /// </summary>
            public bool IsAnimationIdle()
            {
                if ( !GetAnimNode().IsIdle() )
                {
                    return false;
                }

                return ArePagesIdle();
            }

            public bool ArePagesIdle()
            {
                for ( int i = 0; i < Pages.Count; ++i )
                {
                    if ( !Pages[ i ].IsIdle() )
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Hidden pages are ignored. A visible page counts as resting when its time is at most
            /// flipStart + 0.001.
            /// </summary>
            private bool AreAllVisiblePagesRestingOnRightSide()
            {
                var flipAnim = AnimationDictionary[PageFlipAnimName];
                float flipStart = flipAnim.GetStartTime();

                for ( int page = 0; page < this.Pages.Count; ++page )
                {
                    if ( this.Pages[ page ].Model.bVisible )
                    {
                        var pageNode = this.Pages[ page ].GetAnimNode();
                        if ( pageNode.AnimationTime > flipStart + 0.001f )
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            public bool IsFullyOpen()
            {
                return ( EAnimStatus.Open == AnimStatus );
            }

            public bool IsFullyClosed()
            {
                return ( EAnimStatus.Closed == AnimStatus );
            }

            /// <summary>
            /// The order matters. The state machine runs first so that a queued open starts this
            /// frame, UpdateAnimation advances clip times before UpdateModelTransforms reads them,
            /// and textures and shader parameters come last. Page visibility is managed here only
            /// while the game is not active.
            /// </summary>
            public void Update( InversionUserInterface ui, Matrix cameraBaseTransform, bool bSelected, float deltaTime, float currentTime )
            {
                UpdateOpeningAndClosing( deltaTime );
                UpdateBookHighlighting( bSelected, deltaTime );
                UpdateDecals( ui );
                UpdateAnimation( deltaTime );
                UpdateModelTransforms( cameraBaseTransform, deltaTime );

                SetRenderTargetTextures();
                UpdateShaderParameters( bSelected, deltaTime, currentTime );

                if ( !LibraryScene.bGameActive )
                {
                    UpdatePageVisibility();
                }

                if ( this.IsOpenOrOpening() )
                {
                    // An open or opening cover draws with sort order 100, after pages, whose
                    // orders lie near 50. A closed cover uses 0.
                    BookModel.RenderFlags.SortOrder = 100;
                }
                else
                {
                    BookModel.RenderFlags.SortOrder = 0;
                }
            }

            private void UpdateOpeningAndClosing( float deltaTime )
            {
                // Do any queued open
                if ( this.bOpenQueued )
                {
                    if ( AnimStatus == EAnimStatus.Closed )
                    {
                        this.DoOpen( this.QueuedOpenSpeed );
                    }
                }

                if ( EAnimStatus.Opening == AnimStatus )
                {
                    var bookAnim = this.AnimationDictionary[ BookOpenAnimName ];
                    float bookEnd = bookAnim.GetEndTime();

                    AnimFilterNode bookAnimNode = GetAnimNode();
                    // Requires speed exactly 0, the cover node having stopped at its end and kept
                    // its last frame. It also requires a time within 0.0001 of the clip end and
                    // idle pages, so a cover that has not finished stays Opening.
                    if ( 0.0f == bookAnimNode.AnimationSpeed && bookAnimNode.AnimationTime > bookEnd - 0.0001f && this.ArePagesIdle() )
                    {
                        AnimStatus = EAnimStatus.Open;
                    }
                }

                if ( EAnimStatus.Closing == AnimStatus )
                {
                    this.UpdateClosing( deltaTime );
                }
            }

            /// <summary>
            /// decel works out to 4 and interp to 3 (0.75 * 4). While a page is still off the right
            /// side, or the cover is moving at 0.05 or faster, a forward-moving cover is slowed: at
            /// 0.016 s, the speed loses 6.4% per frame. After that, the cover eases toward
            /// -ClosingSpeed by 4.8% of the gap per frame, and becomes Closed when its time is
            /// exactly 0.
            /// </summary>
            private void UpdateClosing( float deltaTime )
            {
                this.UpdatePageClosing();

                var bookAnimNode = this.GetAnimNode();

                float decel = 2.0f * 2.0f;
                const float ratio = 3.0f / 4.0f;
                float interp = ratio * 4.0f;

                // Once all flips have finished, play the closing animation
                if ( this.AreAllVisiblePagesRestingOnRightSide() && bookAnimNode.AnimationSpeed < 0.05f )
                {
                    if ( 0.0f == bookAnimNode.AnimationTime )
                    {
                        AnimStatus = EAnimStatus.Closed;
                    }
                    else
                    {
                        bookAnimNode.AnimationName = BookOpenAnimName;
                        bookAnimNode.AnimationSpeed = MiscMath.Lerp( bookAnimNode.AnimationSpeed, -this.ClosingSpeed, deltaTime * interp );

                        // The right-most page must keep at least halfway synchronized with the openning animation
                        for ( int i = 0; i < this.Pages.Count; ++i )
                        {
                            // Pages whose time is at or past the cover's are switched onto the
                            // "Open" clip and driven at the cover's speed, capped at 0, so they
                            // close along with the cover and never run ahead of it.
                            if ( this.Pages[ i ].Model.bVisible )
                            {
                                // The last page that's flipped over already is the only
                                // page that closing animation can operate on.
                                if ( bookAnimNode.AnimationTime <= Pages[ i ].GetAnimNode().AnimationTime )
                                {
                                    AnimFilterNode pageNode = Pages[ i ].GetAnimNode();
                                    pageNode.Play( AnimationDictionary[BookOpenAnimName], -this.ClosingSpeed, false );
                                    pageNode.AnimationSpeed = Math.Min( bookAnimNode.AnimationSpeed, 0.0f );
                                }
                            }
                        }
                    }
                }
                else
                {
                    if ( bookAnimNode.AnimationSpeed > 0.0f )
                    {
                        // Slow down the book
                        bookAnimNode.AnimationSpeed = MiscMath.Lerp( bookAnimNode.AnimationSpeed, 0.0f, deltaTime * decel );
                    }
                }
            }

            private void UpdateBookHighlighting( bool bSelected, float deltaTime )
            {
                {
                    float liftSpeed = bSelected ? 1.0f : -1.0f;
                    // Moves by deltaTime / 0.4 per frame, so selection reaches full lift in 0.4 s
                    // and deselection drops it back in 0.4 s, clamped to 0..1.
                    this.BookLiftProgress = MiscMath.Clamp( this.BookLiftProgress + ( liftSpeed * deltaTime ) / BookLiftDuration, 0.0f, 1.0f );
                }

                if ( Glow != null )
                {
                    this.Glow.OcclusionTranslationSpeed = 0.1f;
                    this.Glow.OcclusionRotationSpeed = 1.0f;
                    this.Glow.Layer = 0xff;

                    this.Glow.UpdateGlow( deltaTime );

                    const int maxAlpha = 100;
                    float delta = -0.5f * deltaTime;

                    // Only a selected, closed book other than the main book fades its glow in.
                    // Every other case fades it out.
                    if ( bSelected && !StringHelpers.AreStringsEqualIgnoreCase( this.BookName, MainBookName ) )
                    {
                        if ( !IsOpenOrOpening() )
                        {
                            delta = 0.5f * deltaTime;
                        }
                        else
                        {
                            delta = -0.5f * deltaTime;
                        }
                    }

                    // Alpha changes by delta * 255, truncated to an int and clamped to 0..100. At
                    // 0.016 s, that is about 2 per frame, so a glow reaches 100 in about 50
                    // frames.
                    this.Glow.GlowColor.A = (byte)MiscMath.Clamp( (int)( this.Glow.GlowColor.A + ( delta * 0xff ) ), 0, maxAlpha );

                    if ( BookModel.bVisible == false )
                    {
                        this.Glow.GlowColor.A = 0;
                    }

                    // Animate glow scaling
                    Vector2 size = new Vector2( 6.0f );

                    if ( this.Glow.GlowColor.A == 0 )
                    {
                        size = new Vector2();
                    }

                    // Size eases toward 6 x 6, or toward zero once alpha reaches 0, by 5 *
                    // deltaTime per frame, clamped to 1.
                    this.Glow.Size = Vector2.Lerp( this.Glow.Size, size, MiscMath.Clamp( deltaTime * 5, 0.0f, 1.0f ) );
                }
            }

            /// <summary>
            /// Removes the icon once the book has a playable level or the launch is a campaign.
            /// Otherwise, for any book other than the main book, it builds the icon once and then
            /// places it every frame. A main book without playable levels takes neither branch.
            /// </summary>
            void UpdateDecals( InversionUserInterface ui )
            {
                if ( ui.DoesBookContainAnyPlayableLevels( this ) || InversionUserInterface.GetGameLaunchParameters().bCampaign )
                {
                    if ( LockIcon != null )
                    {
                        LockIcon.Destroy();
                        LockIcon = null;
                    }
                }
                else if ( !StringHelpers.AreStringsEqualIgnoreCase( this.BookName, MainBookName ) )
                {
                    if ( LockIcon == null )
                    {
                        LockIcon = new PolygonListControlProxy( this.LibScene.Scene, this.BookName + " LockIcon" );
                        LockIcon.Material = new Material( "SpriteBatcher.fx", "TransparentTechnique" );
                        LockIcon.Material.SetTextureParameter( "SpriteTexture", LibraryScene.LockIconTextureName );
                        LockIcon.RenderMode = PolygonList.ERenderMode.TriangleList;
                        LockIcon.Name = "LockIcon";

                        // A 2 x 2 quad in the XZ plane centred on the origin, with texture v
                        // running from 1 at z = -1 to 0 at z = 1.
                        RenderPolygon poly = new RenderPolygon( 4 );
                        poly.Add( new VertexPositionColorTexture( new Vector3( -1.0f, 0.0f, -1.0f ), Color.White, new Vector2( 0.0f, 1.0f ) ) );
                        poly.Add( new VertexPositionColorTexture( new Vector3( 1.0f, 0.0f, -1.0f ), Color.White, new Vector2( 1.0f, 1.0f ) ) );
                        poly.Add( new VertexPositionColorTexture( new Vector3( 1.0f, 0.0f, 1.0f ), Color.White, new Vector2( 1.0f, 0.0f ) ) );
                        poly.Add( new VertexPositionColorTexture( new Vector3( -1.0f, 0.0f, 1.0f ), Color.White, new Vector2( 0.0f, 0.0f ) ) );
                        poly.bClosed = true;

                        LockIcon.Polygons = new DynamicArray<RenderPolygon>( 1 );
                        LockIcon.Polygons.Add( poly );
                    }

                    // Rotated -90 degrees about X and then carried by the layout transform. The
                    // scaling is then removed so that the 4.5 scale and the offsets below are in
                    // plain units: the quad becomes 9 units across and sits 1 right, 1.4 up and
                    // 0.5 forward along the icon's own axes.
                    LockIcon.Transform = Matrix.CreateRotationX( -MathHelper.PiOver2 ) * CurrentRelativeTransform;
                    MatrixHelpers.RemoveScaling( ref LockIcon.Transform );

                    Vector3 right = LockIcon.Transform.Right;
                    Vector3 up = LockIcon.Transform.Up;
                    Vector3 forward = LockIcon.Transform.Forward;
                    LockIcon.Transform = Matrix.CreateScale( 4.5f ) * LockIcon.Transform;
                    LockIcon.Transform *= Matrix.CreateTranslation( 1.0f * right + 1.4f * up + 0.5f * forward );

                    LockIcon.SetColor( new Vector4( 0.4f, 0.4f, 0.4f, 1.0f ) );
                    // Draws on the layer just above the cover so that the icon is not hidden by
                    // it.
                    LockIcon.RenderFlags.Layer = BookModel.RenderFlags.Layer + 1;
                    LockIcon.bVisible = true;
                }
            }

            public AnimFilterNode GetAnimNode()
            {
                AnimFilterNode node = BookModel.AnimStack.Layers[ 0 ].Nodes[ 0 ] as AnimFilterNode;

                return node;
            }

            /// <summary>
            /// Smoothly transitions between a linear and square root ease in/out curve
            /// </summary>
            /// <param name="percent"></param>
            /// <returns></returns>
            public static float SmoothCurve( float percent )
            {
                // Blends x squared toward the square root of x by x itself. 0 gives 0 and 1 gives
                // 1. For 0.25, high is 0.0625 and low is 0.5, so the result is 0.0625 + 0.4375 *
                // 0.25, about 0.172. For 0.5, it is about 0.479.
                const double exponent = 2.0;
                double high = Math.Pow( (double)percent, exponent );
                double low = Math.Pow( (double)percent, 1.0 / exponent );

                double lerped = high + ( low - high ) * (double)percent;

                return (float)lerped;
            }

            /// <summary>
            /// Only runs while the game is not active. A fully closed book hides every page.
            /// Otherwise the current page is shown while opening or open, and the previous page too
            /// once fully open. Two walks then hide pages that cannot be seen: one goes forward
            /// from the current page and one goes backward from the previous page, each covering
            /// Count - 1 pages.
            /// </summary>
            private void UpdatePageVisibility()
            {
                // If the book is fully closed, don't show the pages
                if ( !IsFullyClosed() )
                {
                    AnimationEntry flipAnim = AnimationDictionary[ PageFlipAnimName ];
                    float flipStart = flipAnim.GetStartTime();
                    float flipEnd = flipAnim.GetEndTime();

                    AnimFilterNode currentPageAnim = Pages[ this.CurrentPageIndex ].GetAnimNode();
                    float currentPageTime = currentPageAnim.AnimationTime;

                    AnimFilterNode prevPageAnim = Pages[ this.PrevPageIndex ].GetAnimNode();
                    float prevPageTime = prevPageAnim.AnimationTime;

                    // The current page is visible while the book is open or opening
                    if ( this.IsOpenOrOpening() )
                    {
                        Pages[ this.CurrentPageIndex ].Model.bVisible = true;
                    }

                    if ( EAnimStatus.Open == AnimStatus )
                    {
                        Pages[ this.PrevPageIndex ].Model.bVisible = true;
                    }

                    // The left page is visible as long as the pages before it are visible
                    bool bVisible = true;
                    for ( int pageLookback = 0; pageLookback < this.Pages.Count - 1; ++pageLookback )
                    {
                        // Lookback 0 is the current page itself. Any page whose time is exactly 0
                        // is hidden, and the walk stops at the first page whose time is past the
                        // current page's.
                        int pageIndex = ( this.CurrentPageIndex + pageLookback ) % this.Pages.Count;
                        BookPage flippingPage = Pages[ pageIndex ];
                        AnimFilterNode flippingPageAnim = flippingPage.GetAnimNode();

                        if ( 0.0f == flippingPageAnim.AnimationTime )
                        {
                            Pages[ pageIndex ].Model.bVisible = false;
                        }

                        // You can't see a page until it's been flipped, or until it's the current page
                        if ( flippingPageAnim.AnimationTime > currentPageTime )
                        {
                            break;
                        }

                        // Determine if the previous has been seen
                        if ( bVisible )
                        {
                            int prevPageIndex = ( pageIndex - 1 + this.Pages.Count ) % this.Pages.Count;
                            if ( this.Pages[ prevPageIndex ].Model.bVisible )
                            {
                                BookPage prevFlippingPage = Pages[ prevPageIndex ];
                                AnimFilterNode prevFlippingPageAnim = prevFlippingPage.GetAnimNode();
                                // Once a visible predecessor sits at or before the flip start,
                                // bVisible stays false for the rest of the walk and every later
                                // page in it is hidden.
                                if ( prevFlippingPageAnim.AnimationTime <= flipStart )
                                {
                                    bVisible = false;
                                }
                            }
                        }

                        if ( !bVisible )
                        {
                            Pages[ pageIndex ].Model.bVisible = false;
                        }
                    }

                    bVisible = true;
                    // The right page is visible as long as the pages before it are visible
                    for ( int pageLookback = 0; pageLookback < this.Pages.Count - 1; ++pageLookback )
                    {
                        // Mirrors the forward walk. It starts at PrevPageIndex, moves backward,
                        // stops at a page whose time is below the previous page's, and starts
                        // hiding once a visible successor has reached flipEnd.
                        int pageIndex = ( this.PrevPageIndex - pageLookback + this.Pages.Count ) % this.Pages.Count;
                        BookPage flippingPage = Pages[ pageIndex ];
                        AnimFilterNode flippingPageAnim = flippingPage.GetAnimNode();

                        if ( 0.0f == flippingPageAnim.AnimationTime )
                        {
                            Pages[ pageIndex ].Model.bVisible = false;
                        }

                        // You can't see a page until it's been flipped, or until it's the current page
                        if ( flippingPageAnim.AnimationTime < prevPageTime )
                        {
                            break;
                        }

                        // Determine if the next has been seen
                        if ( bVisible )
                        {
                            int nextPageIndex = ( pageIndex + 1 ) % this.Pages.Count;
                            if ( this.Pages[ nextPageIndex ].Model.bVisible )
                            {
                                AnimFilterNode nextFlippingPageAnim = Pages[ nextPageIndex ].GetAnimNode();
                                if ( nextFlippingPageAnim.AnimationTime >= flipEnd )
                                {
                                    bVisible = false;
                                }
                            }
                        }

                        if ( !bVisible )
                        {
                            Pages[ pageIndex ].Model.bVisible = false;
                        }
                    }
                }
                else
                {
                    for ( int i = 0; i < this.Pages.Count; ++i )
                    {
                        this.Pages[ i ].Model.bVisible = false;
                    }
                }
            }

            /// <summary>
            /// Advances the cover and every page by the same deltaTime. Once all pages are idle and
            /// the book is Open, the page two before the current one is hidden: with 5 pages and
            /// current page 1, that is page 4.
            /// </summary>
            public void UpdateAnimation( float deltaTime )
            {
                this.BookModel.UpdateAnimation( this.AnimationDictionary, deltaTime );
                
                for ( int i = 0; i < Pages.Count; ++i )
                {
                    Pages[ i ].Model.UpdateAnimation( this.AnimationDictionary, deltaTime );
                }

                if ( this.ArePagesIdle() )
                {
                    if ( AnimStatus == EAnimStatus.Open )
                    {
                        // Get rid of the pages that are invisible if the book is fully opened
                        int invisiblePageLog = ( this.CurrentPageIndex - 2 + this.Pages.Count ) % this.Pages.Count;
                        Pages[ invisiblePageLog ].Model.bVisible = false;
                    }
                }
            }

            public void UpdateShaderParameters( bool bSelected, float deltaTime, float currentTime )
            {
                const float inkwashFadeSpeed = 0.25f;
                float delta = bSelected ? inkwashFadeSpeed * deltaTime : -inkwashFadeSpeed * deltaTime;
                InkwashAlpha = MiscMath.Clamp( InkwashAlpha + delta, 0.0f, 0.30f );

                // The cover lights are two directions 15 degrees either side of the book's up
                // axis. -0.2588 and 0.966 are the cosine and sine of 105 degrees, so light 0 leans
                // toward -right and light 1 toward +right.
                var frontSideLightDirection = Vector3.Normalize( BookModel.Transform.Right );
                var bookFoward = Vector3.Normalize( BookModel.Transform.Up );

                const float cosPhi = -0.2588f;
                const float sinPhi = 0.966f;

                // The cover never shows a render target, so both of its transforms are set to the
                // no-texture transform every frame.
                UpdateTexturingShaderParameters( BookModel, BookPage.NoTexturePageTransform, BookPage.NoTexturePageTransform );

                UpdateLightingShaderParameters( BookModel, cosPhi * frontSideLightDirection + sinPhi * bookFoward, -cosPhi * frontSideLightDirection + sinPhi * bookFoward, currentTime );

                var flipAnim = AnimationDictionary[ PageFlipAnimName ];

                const float backCutoff = 30.0f;

                const float backSideCutoff = -30.0f;
                // Page lights lean 30 degrees each way: (sin 30, cos 30) is (0.5, 0.866) for the
                // front and (-0.5, 0.866) for the back, measured in each page's own right/up
                // frame.
                float bookCurveThetaRad = MathHelper.ToRadians( backCutoff );
                Vector2 frontSideBookForward = new Vector2( (float)Math.Sin( bookCurveThetaRad ), (float)Math.Cos( bookCurveThetaRad ) );

                float bookCurveBackThetaRad = MathHelper.ToRadians( backSideCutoff );
                Vector2 backSideBookForward = new Vector2( (float)Math.Sin( bookCurveBackThetaRad ), (float)Math.Cos( bookCurveBackThetaRad ) );

                const float epsilonToHideIdlePageFlipping = 0.001f;

                for ( int i = 0; i < Pages.Count; ++i )
                {
                    var pageFrontSideLightDirection = Vector3.Normalize( Pages[ i ].Model.Transform.Right );
                    var pageForward = Vector3.Normalize( Pages[ i ].Model.Transform.Up );

                    UpdateLightingShaderParameters( Pages[ i ].Model, frontSideBookForward.X * pageFrontSideLightDirection + frontSideBookForward.Y * pageForward, backSideBookForward.X * pageFrontSideLightDirection + frontSideBookForward.Y * pageForward, currentTime );

                    // Hide page flip artifacts of pages that aren't being seen
                    if ( i != CurrentPageIndex && EAnimStatus.Closing != AnimStatus )
                    {
                        if ( i == PrevPageIndex )
                        {
                            // The hidden page that ready to get ahead
                            if ( Pages[ i ].IsIdle() )
                            {
                                var preg = Pages[ i ].GetAnimNode();
                                // An idle previous page parked at the end of the flip has its
                                // front texture unmapped and skips the rest of the loop body, so
                                // its back side keeps the mapping set by
                                // SetPreviousPageBacksideTextureTransform.
                                if ( Pages[ i ].IsIdle() && preg.AnimationTime >= flipAnim.GetEndTime() - epsilonToHideIdlePageFlipping )
                                {
                                    var model = Pages[ i ].Model;
                                    for ( int y = 0; y < model.Materials.Length; ++y )
                                    {
                                        var mat = model.Materials[ y ];
                                        mat.SetMatrixParameter( "SecondaryTextureTransform", BookPage.NoTexturePageTransform );
                                    }
                                    continue;
                                }
                            }
                        }

                        // In double-page or custom left-page mode, the previous page's transforms
                        // are left as set elsewhere. Every other hidden page, other than the
                        // current one, loses both texture mappings.
                        if ( ( !BookPage.bRenderingDoublePages && !BookPage.bCustomLeftPageRendering ) ||
                            i != PrevPageIndex )
                        {
                            if ( !Pages[ i ].Model.bVisible )
                            {
                                UpdateTexturingShaderParameters( Pages[ i ].Model, BookPage.NoTexturePageTransform, BookPage.NoTexturePageTransform );
                            }
                        }
                    }
                }
            }

            void UpdateTexturingShaderParameters( SkinnedModelControlProxy model, Matrix frontsideTexform, Matrix backsideTexform )
            {
                for ( int i = 0; i < model.Materials.Length; ++i )
                {
                    var mat = model.Materials[ i ];
                    mat.bTransparent = false;
                    mat.SetMatrixParameter( "SecondaryTextureTransform", frontsideTexform );
                    mat.SetMatrixParameter( "BacksideSecondaryTextureTransform", backsideTexform );
                }
            }

            /// <summary>
            /// Also rewrites the inkwash parameters on every material each frame, so InkwashAlpha
            /// changes reach the shader without a separate call. ObjectColor is fixed at opaque
            /// white.
            /// </summary>
            void UpdateLightingShaderParameters( SkinnedModelControlProxy model, Vector3 frontSideLightDirection, Vector3 backSideLightDirection, float time )
            {
                for ( int i = 0; i < model.Materials.Length; ++i )
                {
                    var mat = model.Materials[ i ];

                    mat.bTransparent = false;
                    mat.SetVectorParameter( "LightDirection0", new Vector4( frontSideLightDirection, 0.0f ) );
                    mat.SetVectorParameter( "LightDirection1", new Vector4( backSideLightDirection, 0.0f ) );
                    mat.SetVectorParameter( "ObjectColor", new Vector4( new Vector3( 1.0f ), 1.0f ) );
                    mat.SetFloatParameter( "GlobalTime", time );

                    SetInkwashShaderParams( mat, InkwashAlpha );
                }
            }

            /// <summary>
            /// Each page shows its own target on its front. Pages without a target get "FX/black"
            /// through SetRenderTargetTexture.
            /// </summary>
            public void SetRenderTargetTextures()
            {
                for ( int i = 0; i < Pages.Count; ++i )
                {
                    RenderTargetControlProxy renderTarget = Pages[ i ].RenderTarget;
                    SetRenderTargetTexture( Pages[ i ].Model, "SecondaryTexture", "SecondaryTextureTransform", renderTarget );
                }
            }

            static void SetRenderTargetTexture( SkinnedModelControlProxy model, string texParamName, string transformParamName, RenderTargetControlProxy rt )
            {
                for ( int i = 0; i < model.Materials.Length; ++i )
                {
                    var mat = model.Materials[ i ];
                    // A null target still binds a texture, because the material must keep a valid
                    // secondary texture. The assert checks that the transform is unset or is the
                    // no-texture transform, so the black texture is never actually mapped onto the
                    // page.
                    if ( null != rt )
                    {
                        mat.SetTextureParameter( texParamName, rt );
                    }
                    else
                    {
                        // KLUDGEFEST: Cannot set invalid textures; we need current secondary textures to be valid for when the game scene is presented
                        var texForm = mat.GetMatrixParameter( transformParamName );
                        Logger.Assert( !texForm.HasValue || ( texForm.Value == BookPage.NoTexturePageTransform ), "Setting page texture to black when the texture is still mapped", false );
                        mat.SetTextureParameter( texParamName, "FX/black" );
                    }
                }
            }
        }

        /// <summary>
        /// Circular auto-opens the selected book and uses the easing camera. PedestalsPanning uses
        /// the same camera with added pitch. StackedBooks and PedestalsFlyOut use the fixed look-at
        /// camera. Both pedestal layouts place exactly books 0 to 5.
        /// </summary>
        public enum ELibrarySceneType
        {
            Circular,
            StackedBooks,
            PedestalsFlyOut,
            PedestalsPanning
        }        
        
        #region private members

        //
        // LibraryScene
        //
        private bool bContentRequested;
        /// <summary>
        /// Recomputed on every Update from TryInit, so it stays false until every piece of content
        /// is ready.
        /// </summary>
        private bool bInitialized;

        // Components
        public readonly Scene Scene;
        public readonly CameraControlProxy Camera;
        /// <summary>
        /// Streamed model, polled by InitDesk. DeskModel is built from it once the model is
        /// available.
        /// </summary>
        public Model DeskAsset;
        public SkinnedModelControlProxy DeskModel;
        public readonly ELibrarySceneType LibrarySceneType;

        // Camera movement
        Matrix CameraBaseTransform = Matrix.Identity;
        /// <summary>
        /// Pitch in degrees that UpdateCameraForFixedBooks eases toward 0, -82.5 or -41.25.
        /// </summary>
        float CameraPitch;
        /// <summary>
        /// Rotation about the current book applied in Update. With orbiting disabled, it is reset
        /// to identity every frame.
        /// </summary>
        private Quaternion CameraOrbitRotation;
        /// <summary>
        /// Eased 10% per frame toward the focused book. The panning layout aims a closed book's
        /// camera from this point.
        /// </summary>
        Vector3 ClosedBookCamLerpTarget = new Vector3( 2.0f, 20.0f, -7.5f );
        public Vector2 OrbitCameraInput;
        public int OrbitPlayerInputMask;

        //
        // BookScene
        //
        private BookDef[] BookDefs;
        private DynamicArray<Book> Books = new DynamicArray<Book>();
        /// <summary>
        /// Index into Books of the selected book. It stays -1 until the first SelectBook.
        /// </summary>
        private int CurrentBookIndex = -1;

        //
        // UI
        //
        private bool bLoadingBookDefs;
        /// <summary>
        /// Built once by InitBooks as GameDataPath/Presets/Books.xml.
        /// </summary>
        private string BookDefsFilename;
        /// <summary>
        /// Set by OnBookDefsFileStreamed. While it is true and no definitions are loaded, InitBooks
        /// takes the streamed file from the active DiskReadThread.
        /// </summary>
        private bool bBookDefsFileStreamed;

        int PreviouslySelectedBookIndex;
        /// <summary>
        /// OpenBook stores a request here before initialization. Update carries it out once
        /// TotalTime passes 1 second.
        /// </summary>
        bool bInitialOpenQueued = false;
        float InitialOpenSpeed = 0.0f;
        int InitialOpenBookIndex;

        /// <summary>
        /// Cap on how much the camera velocity may change per second. At 0.016 s, one frame may
        /// change the velocity by at most 1.2 units per second.
        /// </summary>
        float MaxCameraAcceleration = 75.0f;
        Vector3 CameraVelocity;
        /// <summary>
        /// Seconds the camera has moved less than 0.025 units per frame. Only
        /// UpdateCameraForFixedBooks updates it, and IsCameraIdle compares it with 0.1.
        /// </summary>
        float CameraIdleTime;

        #endregion

        #region Accessors
        
        /// <summary>
        /// Copied to every book each frame, and chosen in UpdateCameraForFixedBooks as the 9-unit
        /// close distance.
        /// </summary>
        public bool bCloseZoom { get; private set; }

        /// <summary>
        /// Static and shared by all scenes. While it is true, this code stops forcing the current
        /// and previous pages visible, leaving page visibility as it is.
        /// </summary>
        public static bool bGameActive = false;

        /// <summary>
        /// While it is true, books are updated with a deltaTime of 0, but TotalTime and the camera
        /// keep advancing.
        /// </summary>
        public bool bPaused = false;

        /// <summary>
        /// One-shot: Update logs the page status once and clears the flag.
        /// </summary>
        public bool bPrintStatus = false;

        #endregion

        /// <summary>
        /// CameraBaseTransform is taken from the initial view matrix here, before any book exists,
        /// so the first camera update eases from this pose. Desk content is requested at once, and
        /// InitDesk polls for it later.
        /// </summary>
        public LibraryScene( ELibrarySceneType sceneType )
        {
            Logger.Log( "Creating new LibraryScene" );

            this.LibrarySceneType = sceneType;

            this.Scene = new Scene( "LibraryScene" );
            this.Scene.SortIndex = 201;

            this.Camera = new CameraControlProxy( this.Scene.CurrentDevice, "LibrarySceneCamera", 0, 0, 0, false, RenderCamera.ERenderPass.Regular, 1 );
            this.Camera.Data.bForceClear = true;
            this.Camera.Data.bOrthoProjection = false;

            this.Camera.Data.bApplyLayerParallax = false;

            this.Camera.Data.PerspectiveFOV = (float)30;
            this.Camera.Data.SetZoom( 0.200f, new Vector2() );
            this.Scene.AddCamera( this.Camera );

            if ( sceneType == ELibrarySceneType.PedestalsFlyOut || sceneType == ELibrarySceneType.PedestalsPanning )
            {
                // Both pedestal layouts start the camera higher and farther out, at (5, 45, 0).
                this.Camera.Data.SetOrigin( new Vector3( 5.0f, 45.0f, 0.0f ) );
            }

            // Get the base transform
            this.CameraBaseTransform = Matrix.Invert( this.Camera.Data.GetViewMatrix() );

            LoadDeskContent();
        }

        //
        // Public Interface
        //
        public double TotalTime { get; private set; }

        /// <summary>
        /// Once set, Update returns at once and IsInitialized reports false.
        /// </summary>
        private bool bDestroyed;

        /// <summary>
        /// Tears down the desk and the books first, including the static render-target pools. Only
        /// then is the scene scheduled for destruction. The flag stops any later Update from
        /// touching the destroyed proxies.
        /// </summary>
        public void Destroy()
        {
            Logger.Assert( !bDestroyed, "Tried to destroy library scene more than once", false );

            if ( DeskModel != null )
            {
                DeskModel.Destroy();
                DeskModel = null;
            }

            DestroyBooks();

            if ( Scene != null )
            {
                this.Scene.ScheduleDestruction( true );
            }

            bDestroyed = true;
        }

        /// <summary>
        /// Book.Destroy on each book, then the static pools. The Books array keeps its entries.
        /// </summary>
        private void DestroyBooks()
        {
            for ( int i = 0; i < Books.Count; ++i )
            {
                Books[ i ].Destroy();
            }

            BookPage.StaticDestroy();
        }

        /// <summary>
        /// Only enables or disables the camera. The books' own visibility is untouched.
        /// </summary>
        public void SetVisibility( bool bVisible )
        {
            Camera.bEnabled = bVisible;
        }

        #region query

        public bool IsVisible()
        {
            return Camera.bEnabled;
        }

        public bool IsInitialized()
        {
            return bInitialized && !bDestroyed;
        }

        public bool IsDestroyed()
        {
            return bDestroyed;
        }

        #endregion

        #region inits content

        private void LoadDeskContent()
        {
            ContentStreamer.LoadContent( DeskTextureFilename, EContentType.Texture, 0 );
            ContentStreamer.LoadContent( DeskModelFilename, EContentType.Model, 0 );
        }

        #endregion

        #region query books

        /// <summary>
        /// Case-insensitive match of the book's name against MainBookName. A null book is never the
        /// main book. The main book is never auto-opened by SelectBook and never gets a lock icon
        /// or a selection glow.
        /// </summary>
        public static bool IsMainBook( LibraryScene.Book book )
        {
            if ( book == null )
            {
                return false;
            }

            return StringHelpers.AreStringsEqualIgnoreCase( book.BookName, MainBookName );
        }

        public int GetBookCount()
        {
            return Books.Count;
        }

        /// <summary>
        /// HandleBookNotFound always throws, so this either returns a valid index or throws. It
        /// never actually returns -1.
        /// </summary>
        public int GetBookIndex( string bookName )
        {
            for ( int i = 0; i < Books.Count; ++i )
            {
                if ( StringHelpers.AreStringsEqualIgnoreCase( Books[ i ].BookName, bookName ) )
                {
                    return i;
                }
            }

            HandleBookNotFound( bookName );
            return -1;
        }

        /// <summary>
        /// Like GetBookIndex, it either returns a book or throws, listing the known book names.
        /// </summary>
        public Book GetBook( string bookName )
        {
            for ( int i = 0; i < Books.Count; ++i )
            {
                if ( StringHelpers.AreStringsEqualIgnoreCase( Books[ i ].BookName, bookName ) )
                {
                    return Books[ i ];
                }
            }

            HandleBookNotFound( bookName );
            return null;
        }
        
        public bool AreBooksAutoOpened()
        {
            return ( this.LibrarySceneType == ELibrarySceneType.Circular );
        }

        #endregion

        #region Book Selection

        /// <summary>
        /// An unknown name throws in HandleBookNotFound before SelectBook(int) runs, so that
        /// overload never receives -1 from here.
        /// </summary>
        public int SelectBook( string bookName, float openSpeed, float closeSpeed )
        {
            int bookIndex = -1;

            for ( int i = 0; i < GetBookCount(); ++i )
            {
                if ( StringHelpers.AreStringsEqualIgnoreCase( Books[ i ].BookName, bookName ) )
                {
                    bookIndex = i;
                    break;
                }
            }

            if ( -1 == bookIndex )
            {
                HandleBookNotFound( bookName );
            }

            return this.SelectBook( bookIndex, openSpeed, closeSpeed );
        }

        /// <summary>
        /// Builds a message such as "Book x not found", followed by one tab-indented line per
        /// existing book name, and always throws it.
        /// </summary>
        private void HandleBookNotFound( string bookName )
        {
            string msg = "Book " + bookName + " not found\n";
            msg += "Listing existing books:\n";
            for ( int i = 0; i < Books.Count; ++i )
            {
                msg += "\t" + Books[ i ].BookName + "\n";
            }

            throw new Exception( msg );
        }

        /// <summary>
        /// Opens the new book, closes then old book
        /// </summary>
        /// <param name="bookIndex"></param>
        /// <param name="openSpeed"></param>
        /// <param name="closeSpeed"></param>
        public int SelectBook( int bookIndex, float openSpeed, float closeSpeed )
        {
            // Returns 0 and does nothing when the book is already current, otherwise 1. The old
            // book starts closing first. The new one opens at once only in the circular layout.
            // The main book neither opens automatically nor sends its render target.
            if ( bookIndex == CurrentBookIndex )
            {
                return 0;
            }

            PreviouslySelectedBookIndex = CurrentBookIndex;

            if ( PreviouslySelectedBookIndex >= 0 )
            {
                this.CloseBook( PreviouslySelectedBookIndex, closeSpeed );
            }

            CurrentBookIndex = bookIndex;

            bool bIsMainBook = IsMainBook( Books[ CurrentBookIndex ] );
            if ( this.AreBooksAutoOpened() && !bIsMainBook )
            {
                OpenCurrentBook( openSpeed );
            }

            // Request the new render target right away
            if ( !bIsMainBook )
            {
                Book book = Books[ CurrentBookIndex ];
                book.InformSimThreadOfRenderTarget();
            }

            return 1;
        }

        public void OpenCurrentBook( float openSpeed )
        {
            this.OpenBook( CurrentBookIndex, openSpeed );
        }

        public void CloseCurrentBook( float closeSpeed )
        {
            this.CloseBook( CurrentBookIndex, closeSpeed );
        }

        private void CloseBook( int bookIndex, float closeSpeed )
        {
            Books[ bookIndex ].CloseBook( closeSpeed );
        }

        /// <summary>
        /// This moves the books to their effective resting place.
        /// Should be done in the Sim, but there's no place for
        /// UI stuff to stand alone in the Sim, and there's
        /// no reason to disrupt other systems in favor of storing the
        /// state of where the UI books are located.
        /// </summary>
        private void SetBooksToRestPosition()
        {
            // Reapplied every frame, so each book's CurrentRelativeTransform starts from its pure
            // layout position. RestTransform then records that position before lifting in
            // UpdateModelTransforms.
            if ( this.LibrarySceneType == ELibrarySceneType.Circular )
            {
                this.SetupCircularScene();
            }
            else if ( ELibrarySceneType.StackedBooks == this.LibrarySceneType )
            {
                this.SetupStackedBooksScene();
            }
            else if ( ELibrarySceneType.PedestalsFlyOut == this.LibrarySceneType || ELibrarySceneType.PedestalsPanning == this.LibrarySceneType )
            {
                this.SetupPedestalScene();
            }

            for ( int i = 0; i < Books.Count; ++i )
            {
                Books[ i ].RestTransform = Books[ i ].CurrentRelativeTransform;
            }
        }

        private void SetupCircularScene()
        {
            float BookPitch = 30.0f;

            // Book 0 sits in the centre, and the rest share the circle, each moved 30 units along
            // Y and then rotated about Z. With 7 books, deltaAngle is -2 * pi / 6, so the six
            // outer books sit 60 degrees apart in the negative direction. With one book, the loop
            // never runs.
            int librarySceneBookCount = Books.Count - 1;
            float deltaAngle = -(float)( Math.PI * 2.0 / (double)( librarySceneBookCount ) );
            float currAngle = 0.0f;

            if ( Books.Count > 0 )
            {
                Books[ 0 ].ApplyTransform( Matrix.Identity );
            }

            for ( int i = 1; i < Books.Count; ++i )
            {
                Matrix trans = Matrix.CreateTranslation( 0.0f, BookPitch, 0.0f );
                Matrix rot = Matrix.CreateRotationZ( currAngle );

                Matrix completeTransform = trans * rot;
                Books[ i ].ApplyTransform( completeTransform );

                currAngle += deltaAngle;
            }
        }

        private void SetupStackedBooksScene()
        {
            var randomTranslationRange = new Vector2( -0.25f, 0.25f );
            var randomAngleRangeDeg = new Vector2( -2.0f, 2.0f );
            float floatingPageDist = Book.BookWidth;

            for ( int i = 0; i < Books.Count; ++i )
            {
                // Walks the books in reverse, so the last book gets i = 0 at the bottom and each
                // earlier book sits BookWidth higher, about 2.145 units per step.
                var book = Books[ (Books.Count - 1) - i ];

                if ( 0.0f == book.RandomOffset )
                {
                    // Offsets are drawn once per book: a translation in -0.25..0.25 and a tilt of
                    // -2..2 degrees. They are non-deterministic, so the stack differs between
                    // runs.
                    book.RandomOffset = MiscMath.Lerp( randomTranslationRange.X, randomTranslationRange.Y, (float)MiscMath.NonDeterministicRandDouble() );
                }

                if ( 0.0f == book.RandomAngleOffset )
                {
                    var angDeg = MiscMath.Lerp( randomAngleRangeDeg.X, randomAngleRangeDeg.Y, (float)MiscMath.NonDeterministicRandDouble() );
                    book.RandomAngleOffset = MathHelper.ToRadians(angDeg);
                }

                var translationMat = Matrix.CreateTranslation( book.RandomOffset, floatingPageDist * i, 0.0f );
                var rotMat = Matrix.CreateRotationX( MathHelper.PiOver2 ) * Matrix.CreateRotationY( MathHelper.PiOver2 ) * Matrix.CreateRotationZ( MathHelper.Pi + book.RandomAngleOffset );

                var completeTransform = rotMat * translationMat;
                book.ApplyTransform( completeTransform );
            }
        }

        private void SetupPedestalScene()
        {
            // Needs at least six books. Books 0 to 5 are placed in three rows of 1, 3 and 2 books,
            // with the odd and even indices interleaved in the back two rows. Any further books
            // keep whatever transform they had.
            Matrix rot = Matrix.CreateRotationX( MathHelper.ToRadians( -PedestalSurfaceAngle ) );

            // First row
            float row0y = 26.5f;
            float row0z = -35.0f;
            Books[ 0 ].ApplyTransform( rot * Matrix.CreateTranslation( 5.0f, row0y, row0z ) );

            // Second row
            float row1y = 13.0f;
            float row1z = -17.0f;
            Books[ 1 ].ApplyTransform( rot * Matrix.CreateTranslation( -25.5f, row1y, row1z ) );
            Books[ 3 ].ApplyTransform( rot * Matrix.CreateTranslation( 5.5f, row1y, row1z ) );
            Books[ 5 ].ApplyTransform( rot * Matrix.CreateTranslation( 37.0f, row1y, row1z ) );

            float row2y = 5.0f;
            float row2z = -2.0f;
            Books[ 2 ].ApplyTransform( rot * Matrix.CreateTranslation( -6.0f, row2y, row2z ) );
            Books[ 4 ].ApplyTransform( rot * Matrix.CreateTranslation( 16.5f, row2y, row2z ) );
        }

        /// <summary>
        /// Works only once the scene is initialized and the current book is fully Open. Otherwise
        /// it returns false and no page moves.
        /// </summary>
        public bool FlipPageNext()
        {
            if ( !this.bInitialized )
            {
                return false;
            }

            Book book = Books[ CurrentBookIndex ];

            if ( Book.EAnimStatus.Open != book.AnimStatus )
            {
                return false;
            }

            if ( book.Pages.Count > 0 )
            {
                return book.FlipPageNext();
            }
            return false;
        }

        public bool FlipPagePrev()
        {
            if ( !this.bInitialized )
            {
                return false;
            }

            Book book = Books[ CurrentBookIndex ];

            if ( Book.EAnimStatus.Open != book.AnimStatus )
            {
                return false;
            }

            if ( book.Pages.Count > 0 )
            {
                return book.FlipPagePrev();
            }
            return false;
        }

        /// <summary>
        /// Before initialization, only the latest request is kept, and Update carries it out after
        /// the first second of TotalTime.
        /// </summary>
        private void OpenBook( int bookIndex, float speed )
        {
            if ( !this.bInitialized )
            {
                bInitialOpenQueued = true;
                InitialOpenSpeed = speed;
                InitialOpenBookIndex = bookIndex;
                return;
            }

            Book book = Books[ bookIndex ];
            book.OpenBook( speed );
        }

        #endregion

        #region render target management

        public RenderTargetControlProxy GetDummyRenderTarget()
        {
            return BookPage.DummyRenderTarget;
        }

        /// <summary>
        /// Reads the render target of the current book's current page, which may be null.
        /// </summary>
        public RenderTargetControlProxy GetCurrentPageRenderTarget()
        {
            var book = Books[ CurrentBookIndex ];
            return book.Pages[ book.CurrentPageIndex ].RenderTarget;
        }

        /// <summary>
        /// Books that are fully Closed never block reuse. In other books, a target counts as used
        /// when a visible page holds it in RenderTarget, or when material 0 of that page names it
        /// as the front or back texture. That covers a previous page whose back side shows the
        /// current page's target.
        /// </summary>
        public bool IsRenderTargetUsedByPage( RenderTargetControlProxy rt )
        {
            for ( int i = 0; i < Books.Count; ++i )
            {
                var book = Books[ i ];
                if ( book.AnimStatus != Book.EAnimStatus.Closed )
                {
                    for ( int j = 0; j < book.Pages.Count; ++j )
                    {
                        if ( book.Pages[ j ].Model.bVisible )
                        {
                            if ( rt == book.Pages[ j ].RenderTarget )
                            {
                                return true;
                            }

                            var frontsideTex = book.Pages[ j ].Model.Materials[ 0 ].GetTextureParameter( BookPage.FrontsideTextureParamName );
                            if ( rt.Parameters.Name == frontsideTex )
                            {
                                return true;
                            }

                            var backsideTex = book.Pages[ j ].Model.Materials[ 0 ].GetTextureParameter( BookPage.BacksideTextureParamName );
                            if ( rt.Parameters.Name == backsideTex )
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        #endregion

        #region idle settling

        public bool IsIdle()
        {
            if ( !bInitialized )
            {
                return true;
            }

            // Before initialization, the scene reports idle. An out-of-range CurrentBookIndex also
            // counts as idle. Otherwise it waits for the cover and every page clip of the current
            // book.
            return Books.Count <= CurrentBookIndex ||
                   Books[ CurrentBookIndex ].IsAnimationIdle();
        }

        /// <summary>
        /// Returns true if the camera has been idle for more than 0.1 seconds
        /// </summary>
        /// <returns></returns>
        public bool IsCameraIdle()
        {
            // Only the fixed-books camera updates CameraIdleTime, so under the moving-books camera
            // this keeps its last value.
            return this.CameraIdleTime > 0.1f;
        }

        #endregion

        #region visibility

        public void SetCloseZoom( bool bClose )
        {
            if ( bClose == bCloseZoom )
            {
                return;
            }
            bCloseZoom = bClose;
        }
        
        public bool IsCurrentBookFullyOpen()
        {
            Book book = Books[ CurrentBookIndex ];
            return book.IsFullyOpen();
        }

        /// <summary>
        /// Each book shows its cover and three pages through Book.SetVisibility. Requires DeskModel
        /// to exist, that is, InitDesk must have succeeded.
        /// </summary>
        public void ShowFullScene()
        {
            for ( int i = 0; i < Books.Count; ++i )
            {
                Book book = Books[ i ];                
                book.SetVisibility( true );
            }
            DeskModel.bVisible = true;
        }

        /// <summary>
        /// Leaves only the current book's current page model visible.
        /// </summary>
        public void HideAllButActivePage()
        {
            HideAll();

            Book book = Books[ CurrentBookIndex ];
            book.Pages[ book.CurrentPageIndex ].Model.bVisible = true;            
        }

        public void HideAll()
        {
            for ( int i = 0; i < Books.Count; ++i )
            {
                Book book = Books[ i ];
                book.SetVisibility( false );
            }
            DeskModel.bVisible = false;
        }

        #endregion

        /// <summary>
        /// The order matters: books are laid out before book.Update so that lifting and page depths
        /// build on the fresh rest position, and the camera follows only after the books have
        /// moved.
        /// </summary>
        public void Update( InversionUserInterface ui, float deltaTime )
        {
            if ( bDestroyed )
            {
                return;
            }

            // TryInit runs every frame. Each of its steps checks for work already done, so once
            // everything is loaded, the calls only check state and send nothing new.
            bInitialized = TryInit( ui );
            if ( !bInitialized )
            {
                return;
            }

            // Bookpage animations are done by the render thread on this object and updated asynchronously.
            // Here we attempt to set the books to their last known resting place.
            // This means the page visibility state, the page animation states, and the textures themselves will be a few frames behind
            SetBooksToRestPosition();

            // Prevent this from taking too long
            deltaTime = Math.Min( deltaTime, 0.05f );
            // deltaTime is capped at 0.05 before this point, so a 0.2 s hitch still adds only 0.05
            // s.
            this.TotalTime += deltaTime;

            this.UpdateDesk( deltaTime );

            if ( bInitialOpenQueued && TotalTime > 1.00 )
            {
                CurrentBookIndex = InitialOpenBookIndex;
                OpenCurrentBook( InitialOpenSpeed );
                bInitialOpenQueued = false;
            }

            for ( int i = 0; i < Books.Count; ++i )
            {
                var book = this.Books[ i ];

                // These two fields are copied into every book on every frame.
                book.bCloseZoom = bCloseZoom;
                book.LibrarySceneType = this.LibrarySceneType;
                book.Update( ui, CameraBaseTransform, (i == CurrentBookIndex), bPaused ? 0.0f : deltaTime, (float)TotalTime );
            }

            if ( Books.Count > CurrentBookIndex )
            {
                var book = Books[ CurrentBookIndex ];

                // Test if the player page should be visible
                if ( !book.IsClosedOrClosing() || ( Book.EAnimStatus.Closed == book.AnimStatus && book.bOpenQueued ) )
                {
                    // Applies while the book is opening or open, or closed with an open queued.
                    // Outside the game, this forces the current page visible, and the page grabs a
                    // target if it has none.
                    if ( !bGameActive )
                    {
                        book.Pages[ book.CurrentPageIndex ].Model.bVisible = true;
                    }

                    // Test if this needs a render target
                    if ( null == book.Pages[ book.CurrentPageIndex ].RenderTarget )
                    {
                        book.Pages.Data[ book.CurrentPageIndex ].RenderTarget = BookPage.GrabNextRenderTarget( this );
                    }
                }

                // The look-down page-browsing camera should only be used for fixed-camera layouts
                if ( this.LibrarySceneType == ELibrarySceneType.Circular || 
                     ELibrarySceneType.PedestalsPanning == this.LibrarySceneType )
                {
                    this.UpdateCameraForFixedBooks( deltaTime, book );
                }
                else if ( ELibrarySceneType.StackedBooks == this.LibrarySceneType  || 
                          ELibrarySceneType.PedestalsFlyOut == this.LibrarySceneType )
                {
                    this.UpdateCameraForMovingBooks( deltaTime, book );
                }

                // Orbiting is switched off by this constant, so the rotation is reset to identity
                // and adjustedBaseTransform equals CameraBaseTransform.
                const bool bAllowOrbit = false;
                if ( bAllowOrbit )
                {
                    UpdateCameraOrbit( deltaTime );
                }
                else
                {
                    CameraOrbitRotation = new Quaternion( 0.0f, 0.0f, 0.0f, 1.0f );
                }

                // Conjugates the orbit rotation by the book's position: move the book to the
                // origin, rotate, then move back, so that the camera turns around the book rather
                // than around the world origin.
                Vector3 cameraOrbitCenter = -book.CurrentTransform.Translation;
                Matrix centeredRotation = Matrix.CreateTranslation( cameraOrbitCenter ) * Matrix.CreateFromQuaternion( this.CameraOrbitRotation ) * Matrix.CreateTranslation( -cameraOrbitCenter );
                Matrix adjustedBaseTransform = this.CameraBaseTransform * centeredRotation;

                var adjustedViewMat = Matrix.Invert( adjustedBaseTransform );
                Camera.Data.SetViewMatrix( adjustedViewMat );
                Camera.Data.ZNear = 1.0f;
                Camera.Data.DepthRange = 300.0f;
            }

            // Dump status
            if ( bPrintStatus )
            {
                PrintStatus();
                bPrintStatus = false;
            }
        }

        /// <summary>
        /// Logs one line per page of every book, for example "Page 0: Not Vis - NULL 0", with
        /// "(active)" after the current page.
        /// </summary>
        void PrintStatus()
        {
            Logger.Log( "------------------------------------------------" );
            Logger.Log( "           BEGIN LIBRARY SCENE STATUS" );
            Logger.Log( "------------------------------------------------" );
            for ( int i = 0; i < Books.Count; ++i )
            {
                Book book = Books[ i ];
                Logger.Log( book.BookName );

                for ( int y = 0; y < book.Pages.Count; ++y )
                {
                    BookPage page = book.Pages[ y ];
                    bool bCurrent = ( y == book.CurrentPageIndex );

                    float time = page.GetAnimNode().AnimationTime;
                    string rtid = ( null != page.RenderTarget ) ? page.RenderTarget.Parameters.RenderTargetID.ToString() : "NULL";

                    Logger.Log( string.Format( "Page {0}: {1} - {2} {3} {4}", y, page.Model.bVisible ? "Visible" : "Not Vis", rtid, time, bCurrent ? "(active)" : "" ) );
                }
            }
            Logger.Log( "------------------------------------------------" );
            Logger.Log( "            END LIBRARY SCENE STATUS" );
            Logger.Log( "------------------------------------------------" );
        }

        private void UpdateDesk( float deltaTime )
        {
            if ( this.DeskModel != null && Books.Count > 0 )
            {
                // Book 0's CanonicalTransform has a Right vector of length 0.8 * 4 = 3.2, so the
                // desk is scaled by 3.2 and then moved to (-10, 0, -3).
                this.DeskModel.Transform = Matrix.CreateScale( Books[ 0 ].CanonicalTransform.Right.Length() );
                this.DeskModel.Transform *= Matrix.CreateTranslation( new Vector3( -10.0f, 0.0f, -3.0f ) );
                this.DeskModel.RenderFlags.SortOrder = 200;

                // x and y are cos 30 and sin 30 (0.866 and 0.5). Light 0 points along (-0.5,
                // 0.866, 0) and light 1 along (0, -0.866, 0.5), both white.
                float x = (float)Math.Cos( Math.PI / 6.0 );
                float y = (float)Math.Sin( Math.PI / 6.0 );
                DeskModel.Materials[ 0 ].SetVectorParameter( "LightColor0", new Vector4( 1.0f ) );

                DeskModel.Materials[ 0 ].SetVectorParameter( "LightDirection0", new Vector4( -y, x, 0.0f, 0.0f ) );

                DeskModel.Materials[ 0 ].SetVectorParameter( "LightColor1", new Vector4( 1.0f ) );
                DeskModel.Materials[ 0 ].SetVectorParameter( "LightDirection1", new Vector4( 0.0f, -x, y, 0.0f ) );
            }
        }

        /// <summary>
        /// Eases the camera's yaw toward the focused book's right vector and its pitch toward a
        /// layout-dependent angle. It then picks a target position at a zoom distance behind a
        /// focus point and moves there under a velocity and acceleration limit. adjust is clamp(2 *
        /// deltaTime, 0, 1), 0.032 at 0.016 s.
        /// </summary>
        private void UpdateCameraForFixedBooks( float deltaTime, LibraryScene.Book focusBook )
        {
            var focusBookTransform = focusBook.CurrentTransform;

            // Set the camera's base transformation to orbit around the current book
            var adjust = MiscMath.Clamp( Math.Abs( deltaTime ) * 2.0f, 0.0f, 1.0f );

            // Yaw is measured from the angle of each matrix's right vector in the XY plane.
            double currDes = Math.Atan2( CameraBaseTransform.Right.Y, CameraBaseTransform.Right.X );
            double nextDes = Math.Atan2( focusBookTransform.Right.Y, focusBookTransform.Right.X );
            
            // Prefer turning counter-clockwise
            if ( ( ( nextDes ) - ( currDes ) ) > Math.PI )
            {
                // Takes the shorter way round. From 170 degrees toward -170 degrees, the target
                // becomes 190 degrees, so the camera turns 20 degrees instead of 340.
                nextDes -= Math.PI * 2.0;
            }
            else if ( ( ( currDes ) - ( nextDes ) ) > Math.PI )
            {
                nextDes += Math.PI * 2.0;
            }

            double lerped = MiscMath.Lerp( currDes, nextDes, (double)adjust );
            Matrix rotZMat = Matrix.CreateRotationZ( (float)lerped );

            float nextAngle = 0.0f;
            if ( ELibrarySceneType.PedestalsPanning == this.LibrarySceneType )
            {
                nextAngle = -PedestalSurfaceAngle;

                if ( !focusBook.IsOpenOrOpening() )
                {                    
                    nextAngle *= 0.5f;
                }
            }

            if ( nextAngle - this.CameraPitch > 180.0f )
            {
                nextAngle -= 360.0f;
            }
            else if ( this.CameraPitch - nextAngle > 180.0f )
            {
                nextAngle += 360.0f;
            }

            const float pitchSpeed = 0.2f;
            // Pitch moves at one fifth of the yaw rate: 0.032 * 0.2 = 0.0064 of the gap per frame
            // at 0.016 s.
            this.CameraPitch = MiscMath.Lerp( this.CameraPitch, nextAngle, adjust * pitchSpeed );

            float radians = MathHelper.ToRadians( this.CameraPitch );
            Matrix rotXMat = Matrix.CreateRotationX( radians );

            Matrix orbitXform = rotXMat * rotZMat;
            // Only the rotation rows are replaced. The translation is kept here and moved further
            // down.
            CameraBaseTransform.Right = orbitXform.Right;
            CameraBaseTransform.Forward = orbitXform.Forward;
            CameraBaseTransform.Up = orbitXform.Up;

            var prevCameraPosition = this.CameraBaseTransform.Translation;
            Vector3 closeInCamPosition = prevCameraPosition;

            ClosedBookCamLerpTarget = Vector3.Lerp( ClosedBookCamLerpTarget, focusBookTransform.Translation, 0.1f );
            // Panning with a closed, unqueued book aims at a point 10% of the way from (2, 20,
            // -7.5) toward the eased target. Every other case aims at the book itself.
            Vector3 center = ( this.LibrarySceneType != ELibrarySceneType.PedestalsPanning || focusBook.IsOpenOrOpening() || focusBook.bOpenQueued ) ? 
                focusBookTransform.Translation :
                Vector3.Lerp( new Vector3( 2.0f, 20.0f, -7.5f ), ClosedBookCamLerpTarget, 0.1f );

            var centerOffsetVec = center - closeInCamPosition;
            var centeringVec = new Vector2( Vector3.Dot( centerOffsetVec, CameraBaseTransform.Right ), Vector3.Dot( centerOffsetVec, CameraBaseTransform.Up ) );
            // Distance of the target from the camera within the camera's right/up plane, less a
            // 4-unit dead zone. It drives how far an open book's camera pulls back.
            float screenDist = Math.Max( centeringVec.Length() - 4.0f, 0.0f );
            float screenRealEstate = EngineGlobalSettings.GraphicsSettings.GetSafeZoneVisibleArea();
            float distance = 30.0f;

            const float closeZoomDistance = 9.0f;
            const float defaultZoomDistance = 22.5f;
            // Close zoom uses 9 whatever the safe-zone area is. Otherwise the distance is 22.5
            // divided by that area.
            float cameraScale = bCloseZoom ? closeZoomDistance : defaultZoomDistance / EngineGlobalSettings.GraphicsSettings.GetSafeZoneVisibleArea();
            const float unemphasizedZoomDistance = 30.0f;

            if ( focusBook.IsOpenOrOpening() )
            {
                // For an open book, the distance runs from cameraScale when the camera is centred
                // (screenDist 0) up to 30 once the offset reaches the cover's bounding radius.
                distance = MiscMath.Lerp( cameraScale, unemphasizedZoomDistance, MiscMath.Clamp( screenDist / focusBook.BookModel.LocalBoundingSphere.Radius, 0.0f, 1.0f ) );
            }
            else
            {
                distance = ELibrarySceneType.PedestalsPanning == LibrarySceneType ? 75.0f / screenRealEstate : unemphasizedZoomDistance;
            }

            // The distance is turned into a zoom factor, passed through
            // CheatManager.FixCameraZoomForAspectRatio with the inverse aspect ratio, and turned
            // back into a distance.
            float dist = 1.0f / distance;
            dist = CheatManager.FixCameraZoomForAspectRatio( dist, 1.0f / GraphicsHelpers.GetAspectRatio( Camera ) );
            distance = 1.0f / dist;

            Vector3 cameraRight = CameraBaseTransform.Backward;

            // Despite its name, cameraRight is the camera's Backward vector, so the target moves
            // back from the focus point by distance.
            center += distance * cameraRight;

            // Nudge the center so the camera doesn't point wildly
            if ( !focusBook.IsOpenOrOpening() )
            {
                if ( this.LibrarySceneType == ELibrarySceneType.Circular )
                {
                    center += CameraBaseTransform.Down * 10.0f + CameraBaseTransform.Right * 6.0f;
                }
                else
                {
                    center += CameraBaseTransform.Down * 10.0f + CameraBaseTransform.Right * 3.0f;
                }
            }

            const bool bHasBlurb = true;
            if ( bHasBlurb )
            {
                if ( bCloseZoom )
                {
                    center += 3.65f * Vector3.Normalize( focusBookTransform.Right );
                }
                else
                {
                    center += -1.00f * Vector3.Normalize( focusBookTransform.Right ) + 0.00f * Vector3.Normalize( focusBookTransform.Forward );
                }
            }

            // Both nudges above shift the target. The position then eases toward it by adjust,
            // before the velocity limit is applied below.
            closeInCamPosition = Vector3.Lerp( closeInCamPosition, center, adjust );

            // Clamp the speed of the camera
            var velocityVec = closeInCamPosition - prevCameraPosition;
            var fixedDt = Math.Max( deltaTime, 0.001f );
            // fixedDt has a floor of 0.001 s so that a zero deltaTime, as when paused, cannot
            // divide by zero.
            var velocity = velocityVec / fixedDt;
            var velocityDiff = velocity - this.CameraVelocity;
            var velocityDiffLen = velocityDiff.Length();
            var maxAccelStep = deltaTime * this.MaxCameraAcceleration;

            // Clamp the acceleration
            const bool bClampAccel = true;
            if ( bClampAccel && velocityDiffLen > maxAccelStep )
            {
                // The velocity change is clamped to deltaTime * 75. With deltaTime 0, the cap is
                // 0, so the velocity stays unchanged.
                velocityDiff = Vector3.Normalize( velocityDiff ) * maxAccelStep;
            }

            this.CameraVelocity += velocityDiff;

            // Track how long the camera has been idle
            var clampedCamPos = this.CameraVelocity * deltaTime;
            const float idleSpeed = 0.025f;
            // Counts as idle when this frame's move is shorter than 0.025 units.
            if ( ( clampedCamPos.LengthSquared() < idleSpeed * idleSpeed ) )
            {
                this.CameraIdleTime += deltaTime;
            }
            else
            {
                this.CameraIdleTime = 0.0f;
            }

            // Apply the camera move
            closeInCamPosition = prevCameraPosition + clampedCamPos;

            CameraBaseTransform.Translation = closeInCamPosition;
        }

        /// <summary>
        /// Ignores the focus book and deltaTime, and always looks at (0, 2.5, 0). The stacked
        /// layout uses 25 degrees at 40 units, giving an origin of about (0, 19.4, 36.25); fly-out
        /// uses 20 degrees at 60 units, giving about (0, 23.0, 56.4). It sets no velocity or idle
        /// time.
        /// </summary>
        private void UpdateCameraForMovingBooks( float deltaTime, Book focusBook )
        {
            Vector3 FocusPoint = new Vector3( 0.0f, 2.5f, 0.0f );
            double pitchAngle = MathHelper.ToRadians( ( ELibrarySceneType.StackedBooks == this.LibrarySceneType ) ? 25.0f : 20.0f );
            Vector3 cameraViewDir = new Vector3( 0.0f, (float)Math.Sin( pitchAngle ), (float)Math.Cos( pitchAngle ) );
            float cameraDistance = ( ELibrarySceneType.StackedBooks == this.LibrarySceneType ) ? 40.0f : 60.0f;
            Vector3 cameraOrigin = FocusPoint + cameraViewDir * cameraDistance;
            Matrix cameraMat = Matrix.CreateLookAt( cameraOrigin, FocusPoint, new Vector3( 0.0f, 1.0f, 0.0f ) );

            CameraBaseTransform = Matrix.Invert( cameraMat );
        }

        /// <summary>
        /// Camera control: rotates the camera around the current book from the orbit input
        /// </summary>
        /// <param name="deltaTime"></param>
        private void UpdateCameraOrbit( float deltaTime )
        {
            // Input is cleared when no player input bit is set. The axis is perpendicular to the
            // stick direction in camera space, and a full stick turns up to 0.6 * pi (108
            // degrees). The current rotation is slerped toward that at 5 * deltaTime per frame.
            if ( OrbitPlayerInputMask == 0 )
            {
                OrbitCameraInput = new Vector2();
            }

            Quaternion currRotation = this.CameraOrbitRotation;

            Vector3 currRotOnAxes = new Vector3( currRotation.X, currRotation.Y, currRotation.Z );
            if ( currRotOnAxes.LengthSquared() > 0.0f )
            {
                currRotOnAxes.Normalize();
            }

            Vector3 currRotAxis;
            if ( OrbitCameraInput.LengthSquared() > 0.0f )
            {
                currRotAxis = Vector3.Normalize( new Vector3( -OrbitCameraInput.Y, OrbitCameraInput.X, 0.0f ) );
            }
            else if ( currRotOnAxes.LengthSquared() > 0.0f )
            {
                currRotAxis = currRotOnAxes;
            }
            else
            {
                currRotAxis = new Vector3( 0.0f, -1.0f, 0.0f );
            }
            currRotAxis = Vector3.TransformNormal( currRotAxis, CameraBaseTransform );


            float nextRotAmt = MiscMath.Clamp( OrbitCameraInput.Length(), 0.0f, 1.0f );
            nextRotAmt = (float)( nextRotAmt * Math.PI * 0.6 );

            Quaternion nextRotation = Quaternion.CreateFromAxisAngle( currRotAxis, nextRotAmt );

            Quaternion lerpedRotation = Quaternion.Slerp( currRotation, nextRotation, MiscMath.Clamp( deltaTime * 5.0f, 0.0f, 1.0f ) );
            this.CameraOrbitRotation = lerpedRotation;
        }

        public Book GetCurrentBook()
        {
            Book book = Books[ CurrentBookIndex ];

            return book;
        }

        public Book GetNextBook( int searchDirection )
        {
            // Wraps in either direction: with 7 books, current book 0 and direction -1, this gives
            // 6. A direction below -Count would still give a negative index.
            int bookIndex = ( CurrentBookIndex + searchDirection + Books.Count ) % Books.Count;

            return Books[ bookIndex ];
        }

        public int GetCurrentBookIndex()
        {
            return CurrentBookIndex;
        }

        /// <summary>
        /// Desk first, then books. The content request and the optional demo-mode message go to the
        /// simulation thread only once, after both have succeeded.
        /// </summary>
        private bool TryInit( InversionUserInterface ui )
        {
            if ( !InitDesk() )
            {
                return false;
            }

            if ( !InitBooks( ui ) )
            {
                return false;
            }

            if ( !bContentRequested )
            {
                GenericMessage requestContentMessage = new GenericMessage( "UIContentRequested", null, EThreadID.Render, EThreadID.Simulation, false );
                ThreadMessageManager.GetManager().SendMessage( requestContentMessage );
                bContentRequested = true;

                if ( EngineGlobalSettings.HasCommandLineArg( "-demomode" ) )
                {
                    GenericMessage demomodeMessage = new GenericMessage( "EnableDemoMode", null, EThreadID.Render, EThreadID.Simulation, false );
                    ThreadMessageManager.GetManager().SendMessage( demomodeMessage );
                }
            }

            return true;
        }

        private bool InitDesk()
        {
            // init asset
            if ( DeskAsset == null )
            {
                // Returns false while the model has not streamed in, so Update retries on the next
                // frame.
                DeskAsset = ContentStreamer.GetContent<Model>( LibraryScene.DeskModelFilename, EContentType.Model, false );

                if ( DeskAsset == null )
                {
                    return false;
                }
            }

            // init screen control proxy
            if ( DeskModel == null )
            {
                DeskModel = new SkinnedModelControlProxy( Scene, DeskAsset );

                // Replaces the first material with a two-light static technique and takes its
                // texture from the asset's first effect's "Texture" parameter.
                DeskModel.Materials[ 0 ] = new Material( "StaticModel.fx", "OpaqueTwoDirectionalLightTechnique" );
                EffectParameterCollection deskShaderParams = DeskAsset.Meshes[ 0 ].Effects[ 0 ].Parameters;
                DeskModel.Materials[ 0 ].SetTextureParameter( "MainTexture", deskShaderParams[ "Texture" ].GetValueTexture2D() );
            }

            return ( null != DeskModel );
        }
        
        /// <summary>
        /// Returns false, and so makes Update retry, until the definitions are read, every book's
        /// model, animations and textures are available, and every book's visuals are built. Only
        /// then is the main book selected and opened at 0.25.
        /// </summary>
        private bool InitBooks( InversionUserInterface ui )
        {
            if ( BookDefs == null )
            {
                if ( BookDefsFilename == null )
                {
                    BookDefsFilename = System.IO.Path.Combine( System.IO.Path.Combine( FileHelpers.GetGameDataPath(), "Presets" ), "Books.xml" );
                }

                if ( !bLoadingBookDefs )
                {
                    bLoadingBookDefs = true;
                    // LoadBookDefs reads the file at once through File.OpenRead, so BookDefs is
                    // normally filled on this first call. bLoadingBookDefs keeps the read from
                    // being started again.
                    LoadBookDefs( BookDefsFilename );
                }

                if ( bBookDefsFileStreamed )
                {
                    DiskReadThread thread = DiskReadThread.GetActiveThread();
                    if ( thread != null )
                    {
                        DiskReadThread.Fulfillment fulfillment = thread.ConsumeFulfillment( BookDefsFilename );
                        if ( fulfillment.bProcessed )
                        {
                            ReadBookDefs( fulfillment.Stream );
                            fulfillment.Stream.Dispose();
                        }
                    }
                }
            }

            // A no-op after the first call until StaticDestroy. It runs before CreateBooks so that
            // the pools exist before any page grabs a target.
            LibraryScene.BookPage.StaticInit();

            if ( BookDefs == null )
            {
                return false;
            }
            
            // Only newly created books trigger content loading, so the streaming requests and
            // animation registration happen once per book.
            bool bNeedsContent = CreateBooks();
            if ( bNeedsContent )
            {
                LoadBooksContent();
            }

            for ( int i = 0; i < Books.Count; ++i )
            {
                if ( !InitBook( ui, Books[ i ] ) )
                {
                    return false;
                }
            }

            // Pick a book to begin with
            if ( CurrentBookIndex < 0 )
            {
                // 0.25 and 0.5 match BookOpenSpeed and BookCloseSpeed. The explicit open is needed
                // because SelectBook never auto-opens the main book.
                this.SelectBook( LibraryScene.MainBookName, 0.25f, 0.5f );
                this.OpenCurrentBook( 0.25f );
            }

            return true;
        }

        public BookDef[] GetBookDefs()
        {
            return BookDefs;
        }

        /// <summary>
        /// Load the core xml bookdef file
        /// </summary>
        private void ReadBookDefs( Stream stream )
        {
            // Hands a null array to the serializer's Serialize and keeps the BookDef array it
            // returns. PostLoad and Close run before the array is stored.
            XmlSerializer serializer = new XmlSerializer( stream, true );

            BookDef[] searchVar = null;
            searchVar = (BookDef[])serializer.Serialize( searchVar, true );

            serializer.PostLoad();

            serializer.Close();

            BookDefs = searchVar;

            // Clearing the flag here ends the loading state, whichever path supplied the stream.
            bLoadingBookDefs = false;
        }

        /// <summary>
        /// Load the core xml bookdef file
        /// </summary>
        private void LoadBookDefs( object data )
        {
            // The object parameter must be a string path, or the cast throws InvalidCastException.
            // File.OpenRead throws if the file is missing, and the using block disposes the stream
            // after reading.
            string filename = (string)data;

            using ( FileStream stream = File.OpenRead( filename ) )
            {
                ReadBookDefs( stream );
            }
        }

        private void OnBookDefsFileStreamed( DiskReadThread.Fulfillment fulfillment )
        {
            // Only raises the flag. InitBooks then takes the stream from the active
            // DiskReadThread.
            bBookDefsFileStreamed = true;
        }

        bool CreateBooks()
        {
            const float bookFootprint = 0.8f;
            const float pageThickness = 1.00f;
            const float pageHeightScale = pageThickness * 4.0f;
            const float bookDepth = 0.65f;
            const float pageEdgeHoHand = 0.03125f;
            // Applied in order: scale 0.8, stand the book up 90 degrees about X, scale 4, move to
            // (-4, 0, -4), then squash Z to 0.65.
            var initialTransform = Matrix.CreateScale( bookFootprint ) * Matrix.CreateRotationX( MathHelper.PiOver2 ) * Matrix.CreateScale( 4.00f ) * Matrix.CreateTranslation( -4.0f, 0.0f, -4.0f );
            initialTransform *= Matrix.CreateScale( 1.0f, 1.0f, bookDepth );

            var up = initialTransform.Up;
            // Up starts as (0, 0.8, 0), turns into (0, 0, 0.8), grows to (0, 0, 3.2) and is
            // squashed to (0, 0, 2.08). BookWidth is therefore 2.08 * 1.03125, about 2.145.
            // Forward has length 3.2, so BookHeight is 3.2 * 4 = 12.8.
            Book.BookWidth = ( up.Length() ) * ( 1.0f + pageEdgeHoHand );
            Book.BookHeight = ( initialTransform.Forward.Length() * pageHeightScale );

            bool bNeedsContent = false;
            // Resizes the array to the number of definitions, and only null slots get a new Book,
            // so repeated calls do not rebuild existing books.
            Books.Count = BookDefs.Length;
            for ( int i = 0; i < Books.Count; ++i )
            {
                if ( Books[ i ] == null )
                {
                    Books[ i ] = new Book( this, BookDefs[ i ], initialTransform );
                    bNeedsContent = true;
                }
            }
            return bNeedsContent;
        }

        /// <summary>
        /// Sounds and shared textures first, then the five clips are registered on every book, then
        /// each book's own content is requested.
        /// </summary>
        void LoadBooksContent()
        {
            Book.Sounds = AssetLoader.LoadAsset<SoundLibrary>( @"Presets/BookSounds.xml" );

            ContentStreamer.LoadContent( BookNoiseTextureName, EContentType.Texture, 0 );
            ContentStreamer.LoadContent( LockIconTextureName, EContentType.Texture, 0 );

            SetBookAnimations();

            for ( int i = 0; i < Books.Count; ++i )
            {
                LoadBookContent( Books[ i ] );
            }
        }

        void SetBookAnimations()
        {
            // All five clips read the same animation file with different windows. "Open" ends at
            // 0.35, PageFlip starts at 0.35, PageLift runs from 0.33 to 0.35, OpenToPageLift from
            // 0 to 0.35, and OpenToPageFlip sets no window. The same AnimationEntry objects are
            // shared by every book.
            AnimationEntry bookOpen = new AnimationEntry();
            bookOpen.Speed = 1.0f;
            bookOpen.EndingTime = 0.35f;
            bookOpen.Filename = @"../Anim/Books/Book_open_01";
            bookOpen.Name = Book.BookOpenAnimName;

            AnimationEntry PageFlip = new AnimationEntry();
            PageFlip.Speed = 1.0f;
            PageFlip.StartingTime = 0.35f;
            PageFlip.Filename = @"../Anim/Books/Book_open_01";
            PageFlip.Name = Book.PageFlipAnimName;

            AnimationEntry PageFlipOpen = new AnimationEntry();
            PageFlipOpen.Speed = 1.0f;
            PageFlipOpen.Filename = @"../Anim/Books/Book_open_01";
            PageFlipOpen.Name = Book.PageFlipOpenAnimName;

            AnimationEntry PageLift = new AnimationEntry();
            PageLift.Speed = 1.0f;
            PageLift.StartingTime = 0.33f;
            PageLift.EndingTime = 0.35f;
            PageLift.Filename = @"../Anim/Books/Book_open_01";
            PageLift.Name = Book.PageLiftAnimName;

            AnimationEntry PageOpenToLift = new AnimationEntry();
            PageOpenToLift.Speed = 1.0f;
            PageOpenToLift.StartingTime = 0.0f;
            PageOpenToLift.EndingTime = 0.35f;
            PageOpenToLift.Filename = @"../Anim/Books/Book_open_01";
            PageOpenToLift.Name = Book.PageOpenToLiftAnimName;

            for ( int i = 0; i < Books.Count; ++i )
            {
                Books[ i ].AddToAnimDictionary( bookOpen );
                Books[ i ].AddToAnimDictionary( PageFlip );
                Books[ i ].AddToAnimDictionary( PageFlipOpen );
                Books[ i ].AddToAnimDictionary( PageLift );
                Books[ i ].AddToAnimDictionary( PageOpenToLift );
            }
        }

        static void LoadBookContent( Book book )
        {
            // Starts loading each clip. InitBook later polls InitAnim for each one before the
            // models are built.
            foreach ( var anim in book.AnimationDictionary )
            {
                anim.Value.LoadAnim();
            }

            // A fixed texture path is requested for every book, next to the book's own cover and
            // frame textures.
            ContentStreamer.LoadContent( @"../Models/Books/FBX/37E22085/Book_default.fbm/Journey_0", EContentType.Texture, 0 );

            if ( !string.IsNullOrWhiteSpace( book.TextureName ) )
            {
                ContentStreamer.LoadContent( book.TextureName, EContentType.Texture, 0 );
            }

            if ( !string.IsNullOrWhiteSpace( book.PreviewFrameTextureName ) )
            {
                ContentStreamer.LoadContent( book.PreviewFrameTextureName, EContentType.Texture, 0 );
            }

            ContentStreamer.LoadContent( book.ModelName, EContentType.Model, 0 );
        }

        /// <summary>
        /// Each missing piece returns false so that InitBooks, and through it Update, retries on
        /// the next frame. Once everything is present, the visuals are built and the book gets one
        /// unselected Update with a deltaTime of 0, so its models start out posed and placed.
        /// </summary>
        private bool InitBook( InversionUserInterface ui, Book book )
        {
            // init asset
            if ( book.ModelAsset == null )
            {
                book.ModelAsset = ContentStreamer.GetContent<Model>( book.ModelName, EContentType.Model, false );
                if ( book.ModelAsset == null )
                {
                    return false;
                }
            }

            if ( book.BookModel == null )
            {
                foreach ( var anim in book.AnimationDictionary )
                {
                    if ( !anim.Value.InitAnim() )
                    {
                        return false;
                    }
                }
            }

            if ( ContentStreamer.GetContent<Texture2D>( book.TextureName, EContentType.Texture, false ) == null )
            {
                return false;
            }

            if ( !string.IsNullOrWhiteSpace( book.PreviewFrameTextureName ) )
            {
                if ( ContentStreamer.GetContent<Texture2D>( book.PreviewFrameTextureName, EContentType.Texture, false ) == null )
                {
                    return false;
                }
            }

            if ( book.BookModel == null )
            {
                book.InitVisuals( this.Scene );

                book.Update( ui, CameraBaseTransform, false, 0.0f, (float)TotalTime );
            }

            return true;
        }
    }
}
