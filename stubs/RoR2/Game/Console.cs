// Stand-in for Risk of Rain 2's developer console (commands found by [ConCommand] in opted-in assemblies, a catalog, convars, submitted lines) and Chat.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1, SenderMustBeServer = 2, Cheat = 4, Engine = 8, Archive = 16 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : HG.Reflection.SearchableAttribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public class ConCommandException : Exception
    {
        public ConCommandException(string message) : base(message) { }
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public LocalUser localUserSender;
        public string commandName;

        public string this[int i] => userArgs[i];
        public int Count => userArgs != null ? userArgs.Count : 0;
        public CharacterBody senderBody => sender ? sender.GetCurrentBody() : null;
    }

    public abstract class BaseConVar
    {
        public string name;
        public ConVarFlags flags;
        public string defaultValue;
        public string helpText;
        protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
        {
            this.name = name; this.flags = flags; this.defaultValue = defaultValue; this.helpText = helpText;
        }
        public abstract void SetString(string newValue);
        public abstract string GetString();
    }

    public class StringConVar : BaseConVar
    {
        public string value;
        public StringConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText) { value = defaultValue; }
        public override void SetString(string newValue) => value = newValue;
        public override string GetString() => value;
    }

    public class Console : MonoBehaviour
    {
        public delegate void ConCommandDelegate(ConCommandArgs args);

        public class ConCommand
        {
            public ConVarFlags flags;
            public ConCommandDelegate action;
            public string helpText;
        }

        public static Console instance { get; private set; }
        public Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, BaseConVar> allConVars = new Dictionary<string, BaseConVar>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<Assembly> searched = new HashSet<Assembly>();
        public readonly List<string> submitHistory = new List<string>();
        public static event Action<string> onLogReceived;

        private void Awake()
        {
            instance = this;
            RegisterConVar(new StringConVar("volume_master", ConVarFlags.Archive, "100", "The master volume of the game audio, from 0 to 100."));
            RegisterConVar(new StringConVar("volume_sfx", ConVarFlags.Archive, "100", "The volume of sound effects, from 0 to 100."));
            RegisterConVar(new StringConVar("volume_music", ConVarFlags.Archive, "100", "The music volume, from 0 to 100."));
            InitConCommands();
            concommandCatalog["help"] = new ConCommand { action = CCHelp, helpText = "Prints a command's help text." };
            concommandCatalog["find"] = new ConCommand { action = CCFind, helpText = "Lists commands whose name holds the text." };
            concommandCatalog["echo"] = new ConCommand { action = a => Log(string.Join(" ", a.userArgs)), helpText = "Prints its arguments." };
        }

        private void OnDestroy() { if (instance == this) instance = null; }

        // Finds [ConCommand] static methods in every loaded assembly that opted in with HG.Reflection.SearchableAttribute.OptIn.
        public void InitConCommands()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (searched.Contains(assembly)) continue;
                searched.Add(assembly);
                if (!HG.Reflection.SearchableAttribute.IsOptedIn(assembly)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        foreach (ConCommandAttribute attr in method.GetCustomAttributes<ConCommandAttribute>(false))
                        {
                            if (string.IsNullOrEmpty(attr.commandName)) continue;
                            ConCommandDelegate action;
                            try { action = (ConCommandDelegate)Delegate.CreateDelegate(typeof(ConCommandDelegate), method); }
                            catch (Exception e) { Debug.LogError("[Console] " + attr.commandName + " has a bad signature: " + e.Message); continue; }
                            concommandCatalog[attr.commandName.ToLowerInvariant()] = new ConCommand { flags = attr.flags, action = action, helpText = attr.helpText };
                        }
                    }
                }
            }
        }

        public void RegisterConVar(BaseConVar conVar) { if (conVar != null) allConVars[conVar.name] = conVar; }
        public BaseConVar FindConVar(string name) => name != null && allConVars.TryGetValue(name, out BaseConVar c) ? c : null;

        public static void Log(string message)
        {
            System.Console.Out.WriteLine(message);
            onLogReceived?.Invoke(message);
        }

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return;
            if (recordSubmit) submitHistory.Add(cmd);
            InitConCommands();
            foreach (List<string> tokens in Lex(cmd))
            {
                if (tokens.Count == 0) continue;
                RunCmd(sender, tokens[0], tokens.GetRange(1, tokens.Count - 1));
            }
        }

        public void SubmitCmd(CharacterBody sender, string cmd, bool recordSubmit = false) => SubmitCmd(FindUserOf(sender), cmd, recordSubmit);

        private static NetworkUser FindUserOf(CharacterBody body)
        {
            foreach (NetworkUser u in NetworkUser.readOnlyInstancesList) if (u && u.GetCurrentBody() == body) return u;
            return null;
        }

        /// <summary>
        /// This stub ignores every ConVarFlags value. A command flagged Cheat runs without cheats
        /// enabled, and one flagged ExecuteOnServer runs locally. The game checks the cheat flag
        /// before running a command and forwards server-side commands to the server.
        /// </summary>
        public void RunCmd(NetworkUser sender, string concommandName, List<string> userArgs)
        {
            if (concommandCatalog.TryGetValue(concommandName, out ConCommand command))
            {
                var args = new ConCommandArgs { sender = sender, commandName = concommandName, userArgs = userArgs, localUserSender = sender ? sender.localUser : null };
                try { command.action(args); }
                catch (ConCommandException e) { Log("Command \"" + concommandName + "\" failed: " + e.Message); }
                catch (TargetInvocationException e) when (e.InnerException is ConCommandException ce) { Log("Command \"" + concommandName + "\" failed: " + ce.Message); }
                catch (Exception e) { Debug.LogError("Command \"" + concommandName + "\" threw: " + e); }
                return;
            }
            BaseConVar conVar = FindConVar(concommandName);
            if (conVar != null)
            {
                if (userArgs.Count > 0) conVar.SetString(userArgs[0]);
                else Log("\"" + conVar.name + "\" = \"" + conVar.GetString() + "\"\n" + conVar.helpText);
                return;
            }
            Log("\"" + concommandName + "\" is not a recognized ConCommand or ConVar.");
        }

        // Splits a line into commands (';') and tokens (spaces, "quoted strings").
        public static List<List<string>> Lex(string line)
        {
            var result = new List<List<string>>();
            var current = new List<string>();
            var token = new StringBuilder();
            bool quoted = false, has = false;
            foreach (char c in line)
            {
                if (quoted) { if (c == '"') quoted = false; else token.Append(c); continue; }
                if (c == '"') { quoted = true; has = true; continue; }
                if (c == ';' || c == '\n') { Flush(); result.Add(current); current = new List<string>(); continue; }
                if (char.IsWhiteSpace(c)) { Flush(); continue; }
                token.Append(c); has = true;
            }
            Flush();
            result.Add(current);
            return result;

            void Flush() { if (has) current.Add(token.ToString()); token.Clear(); has = false; }
        }

        private void CCHelp(ConCommandArgs args)
        {
            if (args.Count == 0) { Log(string.Join("\n", new List<string>(concommandCatalog.Keys))); return; }
            if (concommandCatalog.TryGetValue(args[0], out ConCommand c)) Log("\"" + args[0] + "\" " + c.helpText);
            else if (FindConVar(args[0]) is BaseConVar v) Log("\"" + v.name + "\" = \"" + v.GetString() + "\" " + v.helpText);
            else Log("\"" + args[0] + "\" is not a recognized ConCommand or ConVar.");
        }

        private void CCFind(ConCommandArgs args)
        {
            string part = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            var found = new List<string>();
            foreach (var kv in concommandCatalog) if (kv.Key.ToLowerInvariant().Contains(part)) found.Add(kv.Key + " - " + kv.Value.helpText);
            found.Sort(StringComparer.Ordinal);
            Log(string.Join("\n", found));
        }
    }

    public static class Chat
    {
        private static readonly List<string> log = new List<string>();
        public static IReadOnlyList<string> readOnlyLog => log;
        public static event Action onChatChanged;

        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;
            public override string ConstructChatString()
            {
                string s = Language.GetString(baseToken);
                if (paramTokens != null && paramTokens.Length > 0)
                {
                    var args = new object[paramTokens.Length];
                    for (int i = 0; i < args.Length; i++) args[i] = Language.GetString(paramTokens[i]);
                    try { s = string.Format(s, args); } catch (FormatException) { }
                }
                return s;
            }
        }

        public static void AddMessage(string message)
        {
            log.Add(message);
            System.Console.Out.WriteLine("[Chat] " + message);
            onChatChanged?.Invoke();
        }

        public static void AddMessage(ChatMessageBase message) { if (message != null) AddMessage(message.ConstructChatString()); }
        /// <summary>
        /// In the game, broadcast chat is sent over the network to clients. This stub only appends
        /// the message to the local log, and the channel index is ignored.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message) => AddMessage(message);
        public static void SendBroadcastChat(ChatMessageBase message, int channelIndex) => AddMessage(message);
        public static void Clear() { log.Clear(); onChatChanged?.Invoke(); }
    }
}
