/*
 * Runs soccer on top of team deathmatch, using one projectile from the world as the ball.
 * BeginRound finds the two goal blocks once, takes a projectile for the ball, attaches a trail and
 * kills it if alive, so Update spawns it after BallRespawnDelay. Each active-round Update removes
 * a ball that strays too far, awards a point when the ball is inside a goal's collision mesh, and
 * counts inactive time toward respawn. Both AddTeamScore_Impl overrides drop scores unless the
 * ball is active and not waiting to die, then pass the score on and credit the team's last kicker,
 * recorded by OnSoccerBallHitByFighter.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;

using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Streaming;
using GameWork.UI;
using GameWork.Serialization;
using GameWork.Audio;

using Inversion2D.GameLaunching;
using Inversion2D.Physics;
using Inversion2D.Camera;

namespace Inversion2D
{
    public class SoccerGameType : TeamDeathmatchGameType
    {
        public SoccerGameType( GameLaunchParameters launchParams )
        : base( launchParams )
        {
            SoccerBallTemplate = CreateBallTemplate( new Vector2( 1.0f ), "Props/SoccerBall01", "soccerball" );

            // One slot per team, indexed by team number, so teams must be 0 or 1.
            PerTeamLastKicker = new Fighter[2];

            LoadContent();
        }

        public override void Destroy( GameWorld world )
        {
            base.Destroy( world );
        }

        protected override GameRules CreateRules()
        {
            SoccerGameRules rules = new SoccerGameRules();
            // Inherited completion conditions are cleared first, so only the score and time limits
            // below, joined with Or, end the round.
            rules.RoundCompletionConditions.Count = 0;
            rules.AddCondition( new TeamScoreCondition( GameGlobalSettings.GameOptions.ScoreLimit, ELogicOperator.Or, countKills: false ) );
            rules.AddCondition( new TimeLimitCondition( GameGlobalSettings.GameOptions.TimeLimit, ELogicOperator.Or ) );
            return rules;
        }

        private void LoadContent()
        {
            SoccerBall.LoadContent();

            ContentStreamer.LoadContent( GoalScoredSound, EContentType.Sound );
        }

        public override void Update( GameWorld world, UserInterface UI, double currentTime, float deltaTime )
        {
            base.Update( world, UI, currentTime, deltaTime );

            // Between rounds none of the ball handling below runs, including the respawn
            // countdown.
            if ( !IsRoundActive() )
            {
                return;
            }

            if ( TheBall.IsAlive() )
            {
                // A squared length above 10000 means the ball is more than 100 units from the
                // origin.
                if ( TheBall.Transform.Translation.LengthSquared() > 10000.0f )
                {
                    Logger.LogFailure( "Soccer ball is outside level" );
                    TheBall.TryDie( world );
                }
            }

            if ( TheBall.IsAlive() && Goals != null && !( (SoccerBall.SoccerBallData)TheBall.AdditionalData ).bWaitingForDeath )
            {
                for ( int goalIdx = 0; goalIdx < Goals.Length; ++goalIdx )
                {
                    if ( CollisionHelpers.IsPointInsideMesh( TheBall.Transform.Translation, Goals[ goalIdx ].CollisionMesh ) )
                    {
                        SoccerGoalAction goalAction = Goals[ goalIdx ].FindAction<SoccerGoalAction>();
                        // The point goes to the team other than the goal's Team: ball in team 0's
                        // goal gives (0 + 1) % 2 = 1, ball in team 1's goal gives 0.
                        int scoringTeam = ( goalAction.Team + 1 ) % 2;
                        AddTeamScore( world, scoringTeam, 1 );
                    }
                }
            }

            if ( TheBall.IsActive() )
            {
                // While the ball is in play the inactive timer stays at 0 and the ball is drawn
                // two layers above the fighter layer; while attached, both rotation rates are
                // zeroed each frame.
                BallInactiveTime = 0.0f;
                TheBall.DrawLayer = world.TheArena.Properties.FighterLayer + 2;

                if ( TheBall.IsAttachedToAny() )
                {
                    TheBall.PhysicalRotationRate = 0.0f;
                    TheBall.SpriteRotationRate = 0.0f;
                }
            }
            else
            {
                // Inactive time builds up by deltaTime; the frame that pushes it past
                // BallRespawnDelay only adds, and the spawn happens on the next inactive frame, so
                // with the 3 s delay and 1/60 s steps it takes a little over 180 frames.
                if ( BallInactiveTime > BallRespawnDelay )
                {
                    SpawnBall( world );
                }
                else
                {
                    BallInactiveTime += deltaTime;
                }
            }

            if ( currentTime > 3.0f )
            {
                // After currentTime passes 3, the respawn waits set to 1 in BeginRound are raised
                // to 3, and this reassignment repeats every later frame.
                AutoRespawnTime = 3.0f;
                MinRespawnWait = 3.0f;
            }
        }

        private void SpawnBall( GameWorld world )
        {
            // The ball spawns at the origin with no velocity, and pickup spawn effects play at its
            // transform.
            TheBall.Spawn( ref SoccerBallTemplate, Matrix.Identity, Vector3.Zero, Vector3.Zero, world, null );
            PickupSpawnSys.SpawnPickupEffects( world, TheBall.Transform );

            BallInactiveTime = 0.0f;
        }

        public override void BeginRound( GameWorld world, UserInterface UI )
        {
            base.BeginRound( world, UI );

            // Goals are looked up on the first round only and reused afterwards.
            if ( Goals == null )
            {
                FindGoals( world );
            }

            SetupBall( world );

            AutoRespawnTime = 1.0f;
            MinRespawnWait = 1.0f;

            // Last kickers are cleared so a goal in this round never credits a fighter from an
            // earlier one.
            for ( int i = 0; i < PerTeamLastKicker.Length; ++i )
            {
                PerTeamLastKicker[i] = null;
            }
        }

        private void SetupBall( GameWorld world )
        {
            TheBall = world.GetAvailableProjectile();
            // Each BeginRound takes a projectile from the world and marks it not recyclable before
            // giving it a trail.
            TheBall.bRecyclable = false;

            TrailTemplate trailTemplate = new TrailTemplate();
            trailTemplate.Texture = "FX/white";
            trailTemplate.TextureTileDistance = 2.0f;
            trailTemplate.TangentMethod = TrailTemplate.ETangentMethod.Owner_Velocity;
            trailTemplate.DefaultColor = new Color( 255, 255, 255, 192 );
            trailTemplate.MaxSegmentLength = 0.25f;
            trailTemplate.MaxSegments = 30;
            trailTemplate.MinSegmentLength = 0.1f;
            trailTemplate.SegmentLifespan = 0.5f;
            trailTemplate.MaxSegmentAngle = 0.17453292f;
            trailTemplate.EdgeOffsets = new Vector2( -0.5f, 0.5f );
            trailTemplate.bFadeAlpha = true;

            TrailComponent trail = world.GetAvailableTrail();
            trail.SetTemplate( world.Scene, trailTemplate );
            // The trail sits one layer below the ball's DrawLayer as it is at setup time.
            trail.Visual.RenderFlags.Layer = TheBall.DrawLayer - 1;
            TheBall.AddComponent( world, trail );

            BallInactiveTime = 0.0f;

            // ResetSoccerBall kills the ball if alive, so each round starts with no ball and
            // Update spawns one once BallInactiveTime, just zeroed, passes BallRespawnDelay.
            ResetSoccerBall( world );
        }

        protected override void EndRound( WinnerDescription winnerDescription, DynamicArray<Fighter> winners, GameWorld world, UserInterface UI, double currentTime )
        {
            base.EndRound( winnerDescription, winners, world, UI, currentTime );

            TheBall.SetAlive( world, false );
        }

        private void FindGoals( GameWorld world )
        {
            // Two slots indexed by each SoccerGoalAction's Team, so that Team must be 0 or 1; a
            // second block for the same team trips the assert.
            Goals = new Arena.CollisionBlock[2];

            DynamicArray<Arena.CollisionBlock> blocks = world.TheArena.Blocks;
            for ( int i = 0; i < blocks.Count; ++i )
            {
                Arena.CollisionBlock block = blocks[ i ];

                SoccerGoalAction goalAction = block.FindAction<SoccerGoalAction>();
                if ( goalAction != null )
                {
                    Logger.Assert( null == Goals[ goalAction.Team ], "Multiple goals for the same team not supported" );
                    Goals[ goalAction.Team ] = block;
                }
            }

            // A missing goal is only logged; its slot stays null.
            for ( int i = 0; i < Goals.Length; ++i )
            {
                if ( null == Goals[ i ] )
                {
                    Logger.LogFailure( "Goal for team " + i + " does not exist" );
                }
            }
        }

        public void ResetSoccerBall( GameWorld world )
        {
            if ( TheBall.IsAlive() )
            {
                TheBall.TryDie( world );
            }

            TheBall.QueryFlags = CollisionQueryFlags.All & ~( CollisionQueryFlags.Pickups | CollisionQueryFlags.Decorative );
        }

        private ProjectileTemplate CreateBallTemplate( Vector2 normalizedSize, string texName, string name )
        {
            float scale = 2;

            // With scale 2 the size equals normalizedSize, so the constructor's (1, 1) gives
            // half-extents of 1 and a 2 × 2 sprite.
            Vector2 size = normalizedSize * 0.5f * scale;

            ProjectileTemplate template = new ProjectileTemplate();

            template.OnSpawn = SoccerBall.SpawnDelegate;
            template.OnDie = SoccerBall.DieDelegate;
            template.CustomDraw = SoccerBall.DrawDelegate;
            template.PreUpdate = SoccerBall.PreUpdate;
            template.PostUpdate = SoccerBall.PostUpdate;
            template.OnHitWall = SoccerBall.HitWallDelegate;
            template.OnHitEntity = SoccerBall.HitEntityDelegate;

            template.bBounceOffFighters = true;

            template.BounceCount = 0;
            // bZeroG selects lower gravity scale (10 against 100) and higher collision damping
            // (0.5 against 0.25).
            template.CollisionDamping = SoccerBall.bZeroG ? 0.5f : 0.25f;
            template.MaxCollisions = 4;
            template.MinBouncesBeforeRoll = 1;
            template.BounceHeightThresholdScale = 3.0f;
            template.BounceFriction = 0.02f;

            template.RollFriction = 3.0f;
            template.bAllowRolling = true;

            template.MaxLifetime = 0.0f;
            template.GravityScale = SoccerBall.bZeroG ? 10.0f : 100.0f;

            template.InitialRotationRate = 0.1f;
            template.bPhysicalRotation = false;

            template.IdleThreshold = 0.0f;
            template.IdleTimeout = 0.0f;

            template.Name = name;

            // Eight points around an ellipse with half-extents size, starting at the bottom and
            // stepping by 45 degrees; 0.707 approximates cos 45° so the diagonal points lie on the
            // curve.
            Vector3[] points = new Vector3[8];
            points[0] = new Vector3( 0.0f, -size.Y, 0.0f );
            points[1] = new Vector3( size.X * 0.707f, -size.Y * 0.707f, 0.0f );
            points[2] = new Vector3( size.X, 0.0f, 0.0f );
            points[3] = new Vector3( size.X * 0.707f, size.Y * 0.707f, 0.0f );
            points[4] = new Vector3( 0.0f, size.Y, 0.0f );
            points[5] = new Vector3( -size.X * 0.707f, size.Y * 0.707f, 0.0f );
            points[6] = new Vector3( -size.X, 0.0f, 0.0f );
            points[7] = new Vector3( -size.X * 0.707f, -size.Y * 0.707f, 0.0f );

            CollisionMesh mesh = new CollisionMesh( Matrix.Identity, points, false );
            template.CollisionMesh = mesh;

            template.SpriteSize = size * 2.0f;
            template.Texture = texName;

            return template;
        }

        protected override void AddTeamScore_Impl( GameWorld world, int team, int score )
        {
            SoccerBall.SoccerBallData soccerBallData = (SoccerBall.SoccerBallData)TheBall.AdditionalData;
            // Points only count while the ball is in play and not waiting to die; otherwise the
            // score never reaches the base class.
            if ( !TheBall.IsActive() || soccerBallData.bWaitingForDeath )
            {
                return;
            }

            base.AddTeamScore_Impl( world, team, score );

            // The last kicker of the scoring team is credited and may be null if nobody from that
            // team has touched the ball this round.
            OnGoalScored( team, PerTeamLastKicker[team], score );
        }

        protected override void AddTeamScore_Impl( Fighter fighter, int score )
        {
            if ( !TheBall.IsActive() || ( (SoccerBall.SoccerBallData)TheBall.AdditionalData ).bWaitingForDeath )
            {
                return;
            }

            base.AddTeamScore_Impl( fighter, score );

            OnGoalScored( fighter.GetTeam(), fighter, score );
        }

        private void OnGoalScored( int team, Fighter fighter, int scoreDelta )
        {
            AudioSystem.PlaySound( GoalScoredSound, 0.5f, false );

            if ( TheBall.IsActive() )
            {
                SoccerBall.SoccerBallData soccerBallData = TheBall.AdditionalData as SoccerBall.SoccerBallData;
                soccerBallData.OnGoalScored();
            }

            if ( fighter != null )
            {
                // Individual credit needs both a known fighter and a TeamScoreCondition in the
                // rules; CreateRules adds one.
                TeamScoreCondition teamScoreCondition = Rules.FindCondition<TeamScoreCondition>();
                if ( teamScoreCondition != null )
                {
                    teamScoreCondition.AddIndividualScore( fighter, scoreDelta );
                }
            }
        }

        public void OnSoccerBallHitByFighter( GameWorld world, Fighter fighter )
        {
            // Overwritten on every touch, so each slot holds the most recent kicker of that team.
            PerTeamLastKicker[fighter.GetTeam()] = fighter;
        }

        public Projectile GetTheBall()
        {
            return TheBall;
        }

        private ProjectileTemplate SoccerBallTemplate;
        private Projectile TheBall;
        private Arena.CollisionBlock[] Goals;
        private float BallInactiveTime;

        private Fighter[] PerTeamLastKicker;

        private float BallRespawnDelay = 3.0f;

        public static string GoalScoredSound = "Soccer/GoalCheer01";
    }
}
