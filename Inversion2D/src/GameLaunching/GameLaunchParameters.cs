/*
 * Holds the settings for starting a match and lets callers compare, copy, name and preset them. An
 * instance is filled field by field, copied from another through the copy constructor or CopyFrom,
 * or set by one of the SetDefault presets. All presets except the campaign one also rebuild the
 * rule options, either directly or through a base preset. IsEqual needs exact agreement, while
 * AreOtherRulesEqualOrMoreChallenging accepts options that are equal or harder. GetGameTypeName
 * builds a display name from the game type, and for deathmatch types also from the scoring mode,
 * and throws for values it does not handle.
 */
using System;
using GameWork;
using GameWork.NetWork;

namespace Inversion2D.GameLaunching
{
    /// <summary>
    /// Settings used to start a match: session, mode, player count, level and rule options.
    /// </summary>
    public class GameLaunchParameters
    {
        /// <summary>
        /// No initializer, so a new instance holds the enum's zero value until a preset or CopyFrom
        /// sets it.
        /// </summary>
        public ESessionType SessionType;

        public EGameType GameType = EGameType.Deathmatch;
        public Multiplayer.ENumPlayers MaxPlayers = Multiplayer.ENumPlayers.Four;
        public EReplayMode ReplayMode = EReplayMode.Record;
        /// <summary>
        /// Each instance gets its own options built with the same constructor argument that every
        /// preset uses.
        /// </summary>
        public GameLogicOptions GameOptions = new GameLogicOptions(true);

        /// <summary>
        /// The presets set this to null; it is compared by string content and copied with null kept
        /// as null.
        /// </summary>
        public string LevelName;
        public bool bCampaign;

        public GameLaunchParameters()
        {
        }

        public GameLaunchParameters(GameLaunchParameters other)
        {
            // Other must not be null, because CopyFrom reads its fields without a check.
            CopyFrom(other);
        }

        /// <summary>
        /// ReplayMode is not compared.
        /// </summary>
        public bool IsEqual(GameLaunchParameters other)
        {
            if(SessionType != other.SessionType) return false;
            if(GameType != other.GameType) return false;
            if(MaxPlayers != other.MaxPlayers) return false;
            if(!GameOptions.IsEqual(other.GameOptions)) return false;
            if(bCampaign != other.bCampaign) return false;
            // String inequality compares text, so two distinct strings with equal contents match,
            // and two nulls also match.
            if(LevelName != other.LevelName) return false;

            return true;
        }

        public void CopyFrom(GameLaunchParameters other)
        {
            SessionType = other.SessionType;
            GameType = other.GameType;
            MaxPlayers = other.MaxPlayers;
            // GameOptions is assigned, not cloned; whether the two objects then share state
            // depends on GameLogicOptions being a struct or a class.
            GameOptions = other.GameOptions;
            bCampaign = other.bCampaign;
            // String.Copy throws on null, so null is passed through unchanged instead of copied.
            LevelName = other.LevelName == null ? null : String.Copy(other.LevelName);
        }

        /// <summary>
        /// Only the game type has to match exactly; option differences are accepted when the
        /// other's are equal or harder.
        /// </summary>
        public bool AreOtherRulesEqualOrMoreChallenging(GameLaunchParameters other)
        {
            // Note: GameOptions can differ in that the "other" e.g. the server could have a
            // shorter score limit, different weapon/powerup settings, etc.
            if(GameType != other.GameType)
                return false;

            // The other's options are passed by ref, so the callee works on that field itself
            // rather than on a copy.
            if(!GameOptions.AreOtherSettingsEqualOrMoreChallenging(ref other.GameOptions))
                return false;

            return true;
        }

        public string GetGameTypeName()
        {
            // Deathmatch and TeamDeathmatch share scoring-mode naming, so a team match scored by
            // Points is also called "Classic Versus". Unlisted types throw, including OldCampaign,
            // which SetDefaultCampaignValues sets.
            switch(GameType)
            {
                case EGameType.Deathmatch:
                    return GetDeathmatchGameTypeNameFromScoringMode();
                case EGameType.TeamDeathmatch:
                    return GetDeathmatchGameTypeNameFromScoringMode();
                case EGameType.CaptureTheFlag:
                    return @"Capture the Quill";
                case EGameType.Soccer:
                    return @"Soccer";
                case EGameType.PreventEscape:
                    return @"Gatekeeper";
                case EGameType.NoneShallPass:
                    return @"Stalwart";
                default:
                    throw new Exception(@"Unhandled game type:" + GameType);
            }
        }

        string GetDeathmatchGameTypeNameFromScoringMode()
        {
            // For example, after SetDefaultLastManStandingValues the scoring mode is
            // LastManStanding, so the name is "LastManStanding".
            switch(GameOptions.ScoringMode)
            {
                case EScoringMode.Points:
                    return @"Classic Versus";
                case EScoringMode.LastManStanding:
                    return @"LastManStanding";
                case EScoringMode.Kingliness:
                    return @"Kingliness";
                default:
                    throw new Exception(@"Unhandled scoring mode: " + GameOptions.ScoringMode);
            }
        }

        public static bool IsTeamGameType(EGameType gameType)
        {
            // Plain Deathmatch and NoneShallPass return false here, while TeamDeathmatch returns
            // true.
            return (EGameType.TeamDeathmatch == gameType) ||
                    (EGameType.CaptureTheFlag == gameType) ||
                    (EGameType.Soccer == gameType) ||
                    (EGameType.PreventEscape == gameType);
        }

        /// <summary>
        /// Soccer is the only mode without bots.
        /// </summary>
        public static bool SupportsBots(EGameType gameType)
        {
            if(EGameType.Soccer == gameType)
                return false;

            // Every other value returns true, including OldCampaign.
            return true;
        }

        /// <summary>
        /// Leaves GameOptions, ReplayMode and bCampaign as they were, so earlier option changes
        /// carry into the campaign launch.
        /// </summary>
        public void SetDefaultCampaignValues()
        {
            SessionType = ESessionType.Local;
            GameType = EGameType.OldCampaign;
            MaxPlayers = Multiplayer.ENumPlayers.One;
            LevelName = null;
        }

        public void SetDefaultDeathmatchValues()
        {
            SessionType = ESessionType.Local;
            GameType = EGameType.Deathmatch;
            // These option values are overwritten by the new GameLogicOptions assigned below, so
            // the fresh defaults are what remains.
            GameOptions.ScoreLimit = 10;
            GameOptions.ScoringMode = EScoringMode.Points;
            GameOptions.FriendlyFire = EYesNo.Yes;
            MaxPlayers = Multiplayer.ENumPlayers.Four;
            LevelName = null;
            GameOptions = new GameLogicOptions(true);
        }

        public void SetDefaultLastManStandingValues()
        {
            // Variant presets call the base preset first and then change scoring, so the base must
            // not run afterwards.
            SetDefaultDeathmatchValues();
            GameOptions.ScoringMode = EScoringMode.LastManStanding;
            GameOptions.ScoreLimit = 3;
        }

        public void SetDefaultKillTheKingValues()
        {
            SetDefaultDeathmatchValues();
            // Only the scoring mode changes here. The score limit stays at whatever new
            // GameLogicOptions(true) gives, because the base preset's value of 10 is discarded.
            GameOptions.ScoringMode = EScoringMode.Kingliness;
        }

        public void SetDefaultTeamDeathmatchValues()
        {
            SessionType = ESessionType.Local;
            GameType = EGameType.TeamDeathmatch;
            // Options are replaced before the values below are written, so the limit of 15 and
            // friendly fire remain set, unlike in the deathmatch preset.
            GameOptions = new GameLogicOptions(true);
            GameOptions.ScoreLimit = 15;
            GameOptions.ScoringMode = EScoringMode.Points;
            GameOptions.FriendlyFire = EYesNo.Yes;
            MaxPlayers = Multiplayer.ENumPlayers.Four;
            LevelName = null;
        }

        public void SetDefaultTeamLastManStandingValues()
        {
            SetDefaultTeamDeathmatchValues();
            GameOptions.ScoringMode = EScoringMode.LastManStanding;
            // Ends with LastManStanding scoring, a limit of 3, and the team preset's friendly fire
            // and player count.
            GameOptions.ScoreLimit = 3;
        }

        public void SetDefaultTeamKillTheKingValues()
        {
            SetDefaultTeamDeathmatchValues();
            // Keeps the team preset's score limit of 15.
            GameOptions.ScoringMode = EScoringMode.Kingliness;
        }

        public void SetDefaultCaptureTheFlagValues()
        {
            SessionType = ESessionType.Local;
            GameType = EGameType.CaptureTheFlag;
            MaxPlayers = Multiplayer.ENumPlayers.Four;
            LevelName = null;
            // Options are replaced before being set here, so these values are kept.
            GameOptions = new GameLogicOptions(true);
            GameOptions.ScoreLimit = 10;
            GameOptions.ScoringMode = EScoringMode.Points;
            GameOptions.MustExitThroughTearToWin = EYesNo.No;
            // Friendly fire is off here, whereas both deathmatch presets set it on.
            GameOptions.FriendlyFire = EYesNo.No;
        }

        public void SetDefaultSoccerValues()
        {
            SessionType = ESessionType.Local;
            GameType = EGameType.Soccer;
            MaxPlayers = Multiplayer.ENumPlayers.Four;
            LevelName = null;
            // ScoringMode is not set, so it keeps the value from the fresh options;
            // GetGameTypeName does not read it for Soccer.
            GameOptions = new GameLogicOptions(true);
            GameOptions.ScoreLimit = 10;
            GameOptions.MustExitThroughTearToWin = EYesNo.No;
            GameOptions.KickPhysics = ESoccerBallKickPhysics.Handler;
            GameOptions.GoalieGlovePickups = EYesNo.Yes;
        }
    }
}
