// Stand-in for Risk of Rain 2's teams: TeamIndex, TeamMask, TeamComponent (member lists per team), TeamManager.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
        Lunar = 3,
        Void = 4,
        Count = 5,
    }

    public struct TeamMask
    {
        public byte a;

        public static readonly TeamMask none = default;
        public static TeamMask all => new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };
        public static TeamMask allButNeutral { get { TeamMask m = all; m.RemoveTeam(TeamIndex.Neutral); return m; } }

        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
        public void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= (byte)~(1 << (int)teamIndex); }

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            TeamMask m = all;
            m.RemoveTeam(teamIndex);
            if (teamIndex != TeamIndex.Neutral) m.RemoveTeam(TeamIndex.Neutral);
            return m;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] members = MakeLists();
        private static readonly ReadOnlyCollection<TeamComponent>[] readOnlyMembers = MakeReadOnly();
        private static readonly ReadOnlyCollection<TeamComponent> empty = new List<TeamComponent>().AsReadOnly();

        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        private TeamIndex registeredIndex = TeamIndex.None;
        private bool registered;

        public CharacterBody body { get; private set; }

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value) return;
                _teamIndex = value;
                if (registered) { Unregister(); Register(); }
            }
        }

        private static List<TeamComponent>[] MakeLists()
        {
            var lists = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<TeamComponent>();
            return lists;
        }

        private static ReadOnlyCollection<TeamComponent>[] MakeReadOnly()
        {
            var lists = new ReadOnlyCollection<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = members[i].AsReadOnly();
            return lists;
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
            => teamIndex >= 0 && teamIndex < TeamIndex.Count ? readOnlyMembers[(int)teamIndex] : empty;

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (!gameObject) return TeamIndex.None;
            TeamComponent team = gameObject.GetComponent<TeamComponent>();
            return team ? team.teamIndex : TeamIndex.None;
        }

        private void Register()
        {
            registeredIndex = _teamIndex;
            if (registeredIndex >= 0 && registeredIndex < TeamIndex.Count) members[(int)registeredIndex].Add(this);
            registered = true;
        }

        private void Unregister()
        {
            if (registeredIndex >= 0 && registeredIndex < TeamIndex.Count) members[(int)registeredIndex].Remove(this);
            registered = false;
        }

        private void Awake() { body = GetComponent<CharacterBody>(); }
        private void OnEnable() { if (!body) body = GetComponent<CharacterBody>(); if (!registered) Register(); }
        private void OnDisable() { if (registered) Unregister(); }
        private void OnDestroy() { if (registered) Unregister(); }
    }

    public class TeamManager : MonoBehaviour
    {
        private static TeamManager _instance;
        /// <summary>
        /// In this stub, reading instance creates a TeamManager on a new GameObject kept across
        /// scene loads when none exists. In the game, the property is only set by a TeamManager
        /// enabled in the scene, and it reads null until then.
        /// </summary>
        public static TeamManager instance { get => EnsureInstance(); private set => _instance = value; }
        private readonly ulong[] teamExperience = new ulong[(int)TeamIndex.Count];
        private readonly uint[] teamLevels = { 1, 1, 1, 1, 1 };

        static TeamManager()
        {
            Run.onRunStartGlobal += run => { if (_instance) _instance.ResetTeams(); };
        }

        private void ResetTeams()
        {
            for (int i = 0; i < teamExperience.Length; i++) { teamExperience[i] = 0; teamLevels[i] = 1; }
        }

        public static bool IsTeamEnemy(TeamIndex teamA, TeamIndex teamB) => teamA != teamB;

        public static ulong GetExperienceForLevel(uint level)
        {
            if (level <= 1) return 0;
            float sum = 0f;
            for (uint i = 1; i < level; i++) sum += 20f * Mathf.Pow(1.55f, i - 1);
            return (ulong)sum;
        }

        public static uint FindLevelForExperience(ulong experience)
        {
            uint level = 1;
            while (level < 99 && GetExperienceForLevel(level + 1) <= experience) level++;
            return level;
        }

        public static TeamManager EnsureInstance()
        {
            if (!_instance)
            {
                GameObject holder = new GameObject("TeamManager");
                DontDestroyOnLoad(holder);
                _instance = holder.AddComponent<TeamManager>();
            }
            return _instance;
        }

        private void Awake() { _instance = this; }
        private void OnDestroy() { if (_instance == this) _instance = null; }

        public ulong GetTeamExperience(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count ? teamExperience[(int)teamIndex] : 0;
        public uint GetTeamLevel(TeamIndex teamIndex)
        {
            if (teamIndex < 0 || teamIndex >= TeamIndex.Count) return 1;
            uint level = teamLevels[(int)teamIndex];
            if (teamIndex != TeamIndex.Player && Run.instance) level = (uint)Mathf.Max(level, Run.instance.ambientLevelFloor);
            return level;
        }
        public ulong GetTeamCurrentLevelExperience(TeamIndex teamIndex) => GetExperienceForLevel(GetTeamLevel(teamIndex));
        public ulong GetTeamNextLevelExperience(TeamIndex teamIndex) => GetExperienceForLevel(GetTeamLevel(teamIndex) + 1);

        public void GiveTeamExperience(TeamIndex teamIndex, ulong experience)
        {
            if (teamIndex < 0 || teamIndex >= TeamIndex.Count) return;
            teamExperience[(int)teamIndex] += experience;
            SetTeamLevel(teamIndex, FindLevelForExperience(teamExperience[(int)teamIndex]));
        }

        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel)
        {
            if (teamIndex < 0 || teamIndex >= TeamIndex.Count) return;
            uint old = teamLevels[(int)teamIndex];
            teamLevels[(int)teamIndex] = newLevel;
            if (old == newLevel) return;
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(teamIndex))
                if (member && member.body) member.body.OnLevelUp();
        }
    }
}
