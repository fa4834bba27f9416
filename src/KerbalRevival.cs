/*
 * Finds killed-in-action crew in a game's roster and returns a chosen one to Available. A kerbal
 * counts if its status is Dead. It also counts if it is Missing with a positive finite UTaR and
 * its logs prove a death: either the latest entry is Die, or a career-log Die is followed by a
 * single new Flight entry while the respawn wait runs. Revive validates, writes a save backup,
 * validates again, then resets the status fields, rolling them back if a setter throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CraftSettings
{
    public static class KerbalRevival
    {
        /// <summary>
        /// Private backing fields, written by reflection only when a property setter throws during
        /// rollback. A field that is not found stays null and is skipped.
        /// </summary>
        private static readonly FieldInfo StatusField = typeof(ProtoCrewMember).GetField("_rosterStatus",
            BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo InactiveField = typeof(ProtoCrewMember).GetField("_inactive",
            BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Maps each revived kerbal to the exact death entry used as proof, so a Missing kerbal
        /// whose logs still end in that entry is not listed again. It is valid only for
        /// revivalProofGame.
        /// </summary>
        private static readonly Dictionary<ProtoCrewMember, FlightLog.Entry> revivedDeaths =
            new Dictionary<ProtoCrewMember, FlightLog.Entry>();
        private static Game revivalProofGame;

        /// <summary>
        /// Switching to a different game, or to null, discards the records made for the previous
        /// one.
        /// </summary>
        private static void UseProofGame(Game game)
        {
            if (ReferenceEquals(revivalProofGame, game))
                return;
            revivalProofGame = game;
            revivedDeaths.Clear();
        }

        private static FlightLog.Entry LastActivity(ProtoCrewMember crew)
        {
            FlightLog.Entry last = null;
            // Picks the entry with the highest flight number across both logs. Because the
            // comparison is >=, ties go to the later entry, so the flight log wins them.
            foreach (var log in new[] { crew.careerLog, crew.flightLog })
            {
                if (log == null || log.Entries == null)
                    continue;
                foreach (var entry in log.Entries)
                    if (entry != null && !string.IsNullOrEmpty(entry.type) &&
                        (last == null || entry.flight >= last.flight))
                        last = entry;
            }
            return last;
        }

        private static FlightLog.Entry PendingArchivedDeath(Game game, ProtoCrewMember crew)
        {
            // Recognizes a death archived into the career log. The latest career entry must be
            // Die, followed by exactly one flight-log entry of type Flight numbered one past it.
            if (game == null || game.Parameters == null || game.Parameters.Difficulty == null ||
                crew.careerLog == null || crew.careerLog.Entries == null ||
                crew.flightLog == null || crew.flightLog.Entries == null || crew.flightLog.Entries.Count != 1)
                return null;
            FlightLog.Entry death = null;
            foreach (var entry in crew.careerLog.Entries)
                if (entry != null && !string.IsNullOrEmpty(entry.type) && (death == null || entry.flight >= death.flight))
                    death = entry;
            var flight = crew.flightLog.Entries[0];
            // A death at int.MaxValue is rejected so death.flight + 1 cannot overflow.
            if (death == null || !string.Equals(death.type, "Die", StringComparison.OrdinalIgnoreCase) ||
                death.flight == int.MaxValue || flight == null ||
                !string.Equals(flight.type, "Flight", StringComparison.OrdinalIgnoreCase) ||
                flight.flight != death.flight + 1)
                return null;
            var now = Planetarium.GetUniversalTime();
            var respawn = game.Parameters.Difficulty.RespawnTimer;
            var remaining = crew.UTaR - now;
            // Requires 0 < UTaR - now <= RespawnTimer plus a small tolerance. For example, with
            // now 1000 and timer 600, UTaR 1500 leaves 500 and qualifies, while UTaR 1700 leaves
            // 700 and does not.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0d ||
                double.IsNaN(respawn) || double.IsInfinity(respawn) || respawn <= 0d ||
                double.IsNaN(remaining) || double.IsInfinity(remaining) || remaining <= 0d ||
                remaining > respawn + Math.Max(0.001, Math.Abs(crew.UTaR) * 1e-12))
                return null;
            return death;
        }

        private static FlightLog.Entry DeathProof(Game game, ProtoCrewMember crew)
        {
            var last = LastActivity(crew);
            if (last != null && string.Equals(last.type, "Die", StringComparison.OrdinalIgnoreCase))
                return last;
            return PendingArchivedDeath(game, crew);
        }

        private static bool IsKia(Game game, ProtoCrewMember crew)
        {
            // Only regular crew qualify. Dead status needs no log proof.
            if (crew == null || crew.type != ProtoCrewMember.KerbalType.Crew)
                return false;
            if (crew.rosterStatus == ProtoCrewMember.RosterStatus.Dead) return true;
            if (crew.rosterStatus != ProtoCrewMember.RosterStatus.Missing || double.IsNaN(crew.UTaR) ||
                double.IsInfinity(crew.UTaR) || crew.UTaR <= 0)
                return false;
            FlightLog.Entry proof = DeathProof(game, crew);
            if (proof == null)
                return false;
            // Excluded only if the proof is the same entry object already revived. A newer death
            // is a different entry and lists the kerbal again.
            return !(revivedDeaths.TryGetValue(crew, out FlightLog.Entry revived) && ReferenceEquals(revived, proof));
        }

        public static List<ProtoCrewMember> DeadCrew(Game game)
        {
            // Called before the null checks so a null game still clears the records.
            UseProofGame(game);
            var result = new List<ProtoCrewMember>();
            if (game == null || game.CrewRoster == null)
                return result;
            for (int i = 0; i < game.CrewRoster.Count; i++)
            {
                var crew = game.CrewRoster[i];
                if (IsKia(game, crew))
                    result.Add(crew);
            }
            return result;
        }

        private static void Validate(Game expectedGame, ProtoCrewMember crew)
        {
            // Throws InvalidOperationException if the scene or game is wrong, if the crew is not
            // in this roster by reference, or if the crew is no longer KIA. The window shows these
            // messages.
            if (!HighLogic.LoadedSceneIsEditor || expectedGame == null ||
                !ReferenceEquals(expectedGame, HighLogic.CurrentGame))
                throw new InvalidOperationException("현재 게임이 변경되었습니다. 다시 선택하세요.");
            UseProofGame(expectedGame);
            bool owned = false;
            if (expectedGame.CrewRoster != null)
                for (int i = 0; i < expectedGame.CrewRoster.Count; i++)
                    if (ReferenceEquals(expectedGame.CrewRoster[i], crew))
                    {
                        owned = true;
                        break;
                    }
            if (!owned || crew == null)
                throw new InvalidOperationException("현재 저장에서 이 커벌을 찾을 수 없습니다.");
            if (!IsKia(expectedGame, crew))
                throw new InvalidOperationException("사망한 승무원만 부활시킬 수 있습니다.");
        }

        public static string Revive(Game expectedGame, ProtoCrewMember crew)
        {
            return Revive(expectedGame, crew, WriteBackup);
        }

        internal static string Revive(Game expectedGame, ProtoCrewMember crew, Func<Game, string> backup)
        {
            Validate(expectedGame, crew);
            if (backup == null)
                throw new ArgumentNullException("backup");
            // If the backup throws, the revival stops before the crew is touched.
            var backupPath = backup(expectedGame);
            // Checked again because the backup callback ran in between and the state may have
            // changed.
            Validate(expectedGame, crew);
            var status = crew.rosterStatus;
            var inactive = crew.inactive;
            var inactiveEnd = crew.inactiveTimeEnd;
            var utar = crew.UTaR;
            // Taken before UTaR is zeroed, since PendingArchivedDeath no longer finds the death
            // afterwards.
            FlightLog.Entry proof = DeathProof(expectedGame, crew);
            try
            {
                crew.inactiveTimeEnd = 0;
                crew.UTaR = 0;
                crew.inactive = false;
                crew.rosterStatus = ProtoCrewMember.RosterStatus.Available;
            }
            catch
            {
                // Restores the snapshot, writing inactive and rosterStatus only if they changed
                // and falling back to the private field when a setter throws. The original
                // exception is then rethrown.
                crew.inactiveTimeEnd = inactiveEnd;
                crew.UTaR = utar;
                try { if (crew.inactive != inactive) crew.inactive = inactive; }
                catch { if (InactiveField != null) InactiveField.SetValue(crew, inactive); }
                try { if (crew.rosterStatus != status) crew.rosterStatus = status; }
                catch { if (StatusField != null) StatusField.SetValue(crew, status); }
                throw;
            }
            // Recording this entry stops the same death from listing the kerbal again if it later
            // returns to Missing.
            if (proof != null && string.Equals(proof.type, "Die", StringComparison.OrdinalIgnoreCase))
                revivedDeaths[crew] = proof;
            return backupPath;
        }

        internal static string WriteBackup(Game game)
        {
            return WriteBackup(game, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BackUpKSP"));
        }

        internal static string WriteBackup(Game game, string folder)
        {
            System.IO.Directory.CreateDirectory(folder);
            // A millisecond timestamp plus a GUID keeps names distinct even for backups made
            // within the same millisecond.
            var path = System.IO.Path.Combine(folder, "BeforeKerbalRevive_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N") + ".sfs");
            var node = new ConfigNode();
            game.Save(node);
            var root = node.GetNode("GAME");
            // The backup needs a GAME node containing ROSTER and a successful save. Otherwise the
            // IOException stops the revival.
            if (root == null || root.GetNode("ROSTER") == null || !node.Save(path))
                throw new IOException("백업 저장 실패");
            return path;
        }
    }
}
