// Stand-in (game): the contract system - Contract, ContractParameter, ParameterState and ContractSystem (offers contracts of
// every Contract type found in the loaded assemblies; accept, update parameters, complete, pay; saved in its SCENARIO node).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Contracts
{
    public enum ParameterState { Incomplete, Complete, Failed }

    public interface IContractParameterHost
    {
        Contract Root { get; }
        int ParameterCount { get; }
        ContractParameter GetParameter(int index);
    }

    public class Contract : IContractParameterHost
    {
        public enum ContractPrestige { Trivial, Significant, Exceptional }
        public enum State { Generated, Offered, OfferExpired, Declined, Cancelled, Active, Completed, DeadlineExpired, Failed, Withdrawn }

        protected ContractPrestige prestige = ContractPrestige.Trivial;
        public ContractPrestige Prestige => prestige;
        State state = State.Generated;
        public State ContractState => state;
        public Guid ContractGuid { get; private set; } = Guid.NewGuid();
        public long ContractID { get; private set; }
        public int MissionSeed { get; private set; }
        static long nextId = 1;

        public double FundsAdvance, FundsCompletion, FundsFailure;
        public float ReputationCompletion, ReputationFailure, ScienceCompletion;
        public double TimeExpiry, TimeDeadline;      // seconds; 0 = none
        public double DateExpire, DateDeadline, DateAccepted, DateFinished;
        public bool AutoAccept;

        readonly List<ContractParameter> parameters = new List<ContractParameter>();
        public Contract Root => this;
        public int ParameterCount => parameters.Count;
        public ContractParameter GetParameter(int index) => parameters[index];
        public ContractParameter GetParameter(string id) => AllParameters.FirstOrDefault(p => p.ID == id);
        public T GetParameter<T>() where T : ContractParameter => AllParameters.OfType<T>().FirstOrDefault();
        public IEnumerable<ContractParameter> AllParameters { get { foreach (var p in parameters) { yield return p; foreach (var c in p.AllParameters) yield return c; } } }

        public string Title => Safe(GetTitle);
        public string Description => Safe(GetDescription);
        public string Synopsys => Safe(GetSynopsys);
        public string Notes => Safe(GetNotes);
        public string HashString => Safe(GetHashString);
        static string Safe(Func<string> f) { try { return f() ?? ""; } catch (Exception e) { Debug.LogException(e); return ""; } }

        // ---- what subclasses override ----
        protected virtual bool Generate() { return false; }
        public virtual bool CanBeCancelled() { return true; }
        public virtual bool CanBeDeclined() { return true; }
        public virtual bool CanBeFailed() { return true; }
        public virtual bool MeetRequirements() { return true; }
        protected virtual string GetHashString() { return GetType().Name; }
        protected virtual string GetTitle() { return GetType().Name; }
        protected virtual string GetDescription() { return ""; }
        protected virtual string GetSynopsys() { return ""; }
        protected virtual string GetNotes() { return ""; }
        protected virtual string MessageCompleted() { return ""; }
        protected virtual string MessageFailed() { return ""; }
        protected virtual string MessageExpired() { return ""; }
        protected virtual string MessageCancelled() { return ""; }
        protected virtual void OnOffered() { }
        protected virtual void OnAccepted() { }
        protected virtual void OnDeclined() { }
        protected virtual void OnCompleted() { }
        protected virtual void OnFailed() { }
        protected virtual void OnCancelled() { }
        protected virtual void OnFinished() { }
        protected virtual void OnOfferExpired() { }
        protected virtual void OnDeadlineExpired() { }
        protected virtual void OnWithdrawn() { }
        protected virtual void OnUpdate() { }
        protected virtual void OnLoad(ConfigNode node) { }
        protected virtual void OnSave(ConfigNode node) { }
        protected virtual void OnParameterStateChange(ContractParameter p) { }

        // ---- building (from Generate) ----
        public ContractParameter AddParameter(ContractParameter p, string id = null)
        {
            p.Attach(this, this);
            if (id != null) p.ID = id;
            parameters.Add(p);
            return p;
        }
        public void RemoveParameter(ContractParameter p) { parameters.Remove(p); }
        static double Day => KSPUtil.dateTimeFormatter != null ? KSPUtil.dateTimeFormatter.Day : 21600;
        protected void SetExpiry() { SetExpiry(1f, 7f); }
        protected void SetExpiry(float minDays, float maxDays)
        {
            var r = new System.Random(MissionSeed);
            TimeExpiry = (minDays + (maxDays - minDays) * r.NextDouble()) * Day;
        }
        protected void SetDeadlineDays(float days, CelestialBody body = null) { TimeDeadline = days * Day; }
        protected void SetDeadlineYears(float years, CelestialBody body = null) { TimeDeadline = years * 426 * Day; }
        /// <summary>
        /// SetFunds, SetReputation and SetScience store the given values as they are and ignore the
        /// body argument, unlike KSP, which weights contract rewards by the destination body.
        /// </summary>
        protected void SetFunds(double advance, double completion, CelestialBody body = null) { SetFunds(advance, completion, 0, body); }
        protected void SetFunds(double advance, double completion, double failure, CelestialBody body = null) { FundsAdvance = advance; FundsCompletion = completion; FundsFailure = failure; }
        protected void SetReputation(float completion, float failure, CelestialBody body = null) { ReputationCompletion = completion; ReputationFailure = failure; }
        protected void SetReputation(float completion, CelestialBody body = null) { ReputationCompletion = completion; }
        protected void SetScience(float completion, CelestialBody body = null) { ScienceCompletion = completion; }

        // Makes a contract of the given type; null when the type's requirements fail or Generate declines.
        public static Contract Generate(Type contractType, ContractPrestige difficulty, int seed, State state)
        {
            Contract c;
            try { c = (Contract)Activator.CreateInstance(contractType); }
            catch (Exception e) { Debug.LogException(e); return null; }
            c.prestige = difficulty;
            c.MissionSeed = seed;
            c.ContractID = nextId++;
            try
            {
                if (!c.MeetRequirements()) return null;
                if (!c.Generate()) return null;
            }
            catch (Exception e) { Debug.LogException(e); return null; }
            c.state = State.Generated;
            if (state == State.Offered) c.Offer();
            else if (state == State.Active) { c.Offer(); c.Accept(); }
            return c;
        }

        // ---- life cycle ----
        static double UT() => SciText.UT();
        public void Offer()
        {
            if (state != State.Generated) return;
            state = State.Offered;
            DateExpire = TimeExpiry > 0 ? UT() + TimeExpiry : 0;
            OnOffered();
            GameEvents.Contract.onOffered.Fire(this);
            if (AutoAccept) Accept();
        }
        public void Accept()
        {
            if (state != State.Offered) return;
            state = State.Active;
            DateAccepted = UT();
            DateDeadline = TimeDeadline > 0 ? DateAccepted + TimeDeadline : 0;
            if (FundsAdvance != 0 && Funding.Instance != null) Funding.Instance.AddFunds(FundsAdvance, TransactionReasons.ContractAdvance);
            Console.WriteLine("[Contracts] accepted: " + Title);
            OnAccepted();
            GameEvents.Contract.onAccepted.Fire(this);
        }
        public void Decline()
        {
            if (state != State.Offered || !CanBeDeclined()) return;
            state = State.Declined;
            OnDeclined();
            GameEvents.Contract.onDeclined.Fire(this);
            Finish();
        }
        public void Cancel()
        {
            if (state != State.Active || !CanBeCancelled()) return;
            state = State.Cancelled;
            Penalise();
            Announce("Contract cancelled: ", MessageCancelled(), KSP.UI.Screens.MessageSystemButton.ButtonIcons.FAIL);
            OnCancelled();
            GameEvents.Contract.onCancelled.Fire(this);
            Finish();
        }
        public void Complete()
        {
            if (state != State.Active) return;
            state = State.Completed;
            if (FundsCompletion != 0 && Funding.Instance != null) Funding.Instance.AddFunds(FundsCompletion, TransactionReasons.ContractReward);
            if (ReputationCompletion != 0 && Reputation.Instance != null) Reputation.Instance.AddReputation(ReputationCompletion, TransactionReasons.ContractReward);
            if (ScienceCompletion != 0 && ResearchAndDevelopment.Instance != null) ResearchAndDevelopment.Instance.AddScience(ScienceCompletion, TransactionReasons.ContractReward);
            try { OnCompleted(); } catch (Exception e) { Debug.LogException(e); }
            Announce("Contract completed: ", Safe(MessageCompleted), KSP.UI.Screens.MessageSystemButton.ButtonIcons.COMPLETE);
            GameEvents.Contract.onCompleted.Fire(this);
            Finish();
        }
        public void Fail()
        {
            if (state != State.Active || !CanBeFailed()) return;
            state = State.Failed;
            Penalise();
            try { OnFailed(); } catch (Exception e) { Debug.LogException(e); }
            Announce("Contract failed: ", Safe(MessageFailed), KSP.UI.Screens.MessageSystemButton.ButtonIcons.FAIL);
            GameEvents.Contract.onFailed.Fire(this);
            Finish();
        }
        public void Withdraw()
        {
            if (state != State.Offered && state != State.Active) return;
            state = State.Withdrawn;
            OnWithdrawn();
            Finish();
        }
        void Penalise()
        {
            if (FundsFailure != 0 && Funding.Instance != null) Funding.Instance.AddFunds(-FundsFailure, TransactionReasons.ContractPenalty);
            if (ReputationFailure != 0 && Reputation.Instance != null) Reputation.Instance.AddReputation(-ReputationFailure, TransactionReasons.ContractPenalty);
        }
        void Finish()
        {
            DateFinished = UT();
            try { OnFinished(); } catch (Exception e) { Debug.LogException(e); }
            GameEvents.Contract.onFinished.Fire(this);
            ContractSystem.Instance?.Finished(this);
        }
        void Announce(string head, string text, KSP.UI.Screens.MessageSystemButton.ButtonIcons icon)
        {
            string title = head + Title;
            Console.WriteLine("[Contracts] " + title + (string.IsNullOrEmpty(text) ? "" : " - " + text));
            try
            {
                if (KSP.UI.Screens.MessageSystem.Instance != null)
                    KSP.UI.Screens.MessageSystem.Instance.AddMessage(new KSP.UI.Screens.MessageSystem.Message(title, string.IsNullOrEmpty(text) ? Title : text,
                        KSP.UI.Screens.MessageSystemButton.MessageButtonColor.GREEN, icon));
                else ScreenMessages.PostScreenMessage(title, 5f, ScreenMessageStyle.UPPER_CENTER);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Called every frame by the contract system: expiry, parameters, deadline, completion.
        public void Update()
        {
            double now = UT();
            if (state == State.Offered)
            {
                if (DateExpire > 0 && now > DateExpire) { state = State.OfferExpired; OnOfferExpired(); Finish(); }
                return;
            }
            if (state != State.Active) return;
            foreach (var p in parameters.ToArray()) p.Update();
            try { OnUpdate(); } catch (Exception e) { Debug.LogException(e); }
            if (state != State.Active) return;
            if (parameters.Any(p => !p.Optional && p.State == ParameterState.Failed)) { Fail(); return; }
            if (parameters.All(p => p.Optional || p.State == ParameterState.Complete)) { Complete(); return; }
            if (DateDeadline > 0 && now > DateDeadline) { state = State.DeadlineExpired; Penalise(); OnDeadlineExpired(); Finish(); }
        }
        internal void ParameterStateChanged(ContractParameter p)
        {
            try { OnParameterStateChange(p); } catch (Exception e) { Debug.LogException(e); }
            GameEvents.Contract.onParameterChange.Fire(this, p);
        }

        // ---- persistence ----
        public void Save(ConfigNode node)
        {
            node.AddValue("type", GetType().Name);
            node.AddValue("guid", ContractGuid.ToString());
            node.AddValue("seed", MissionSeed);
            node.AddValue("state", state.ToString());
            node.AddValue("prestige", prestige.ToString());
            node.AddValue("autoAccept", AutoAccept);
            node.AddValue("values", string.Join(",", new[] { TimeExpiry, TimeDeadline, FundsAdvance, FundsCompletion, FundsFailure, ScienceCompletion, ReputationCompletion, ReputationFailure, DateExpire, DateDeadline, DateAccepted, DateFinished }
                .Select(v => SciText.S(v))));
            try { OnSave(node); } catch (Exception e) { Debug.LogException(e); }
            foreach (var p in parameters) p.Save(node.AddNode("PARAM"));
        }
        public static Contract Load(Contract c, ConfigNode node)
        {
            Guid g; if (Guid.TryParse(node.GetValue("guid"), out g)) c.ContractGuid = g;
            int seed; if (int.TryParse(node.GetValue("seed"), out seed)) c.MissionSeed = seed;
            c.ContractID = nextId++;
            State st; if (Enum.TryParse(node.GetValue("state"), true, out st)) c.state = st;
            ContractPrestige pr; if (Enum.TryParse(node.GetValue("prestige"), true, out pr)) c.prestige = pr;
            c.AutoAccept = SciText.B(node, "autoAccept", false);
            string[] v = (node.GetValue("values") ?? "").Split(',');
            double[] d = new double[12];
            for (int i = 0; i < d.Length && i < v.Length; i++) double.TryParse(v[i], System.Globalization.NumberStyles.Float, SciText.Inv, out d[i]);
            c.TimeExpiry = d[0]; c.TimeDeadline = d[1]; c.FundsAdvance = d[2]; c.FundsCompletion = d[3]; c.FundsFailure = d[4];
            c.ScienceCompletion = (float)d[5]; c.ReputationCompletion = (float)d[6]; c.ReputationFailure = (float)d[7];
            c.DateExpire = d[8]; c.DateDeadline = d[9]; c.DateAccepted = d[10]; c.DateFinished = d[11];
            try { c.OnLoad(node); } catch (Exception e) { Debug.LogException(e); }
            foreach (ConfigNode pn in node.GetNodes("PARAM"))
            {
                ContractParameter p = ContractParameter.Create(pn);
                if (p != null) { c.AddParameter(p); p.LoadState(pn); }
            }
            return c;
        }
        public override string ToString() => Title + " [" + state + "]";
    }

    public class ContractParameter : IContractParameterHost
    {
        public Contract Root { get; private set; }
        public IContractParameterHost Parent { get; private set; }
        public ParameterState State { get; private set; } = ParameterState.Incomplete;
        public string ID;
        public bool Optional;
        public bool Enabled = true;
        public double FundsCompletion, FundsFailure;
        public float ReputationCompletion, ReputationFailure, ScienceCompletion;
        readonly List<ContractParameter> parameters = new List<ContractParameter>();

        public string Title { get { try { return GetTitle() ?? ""; } catch (Exception e) { Debug.LogException(e); return ""; } } }
        public string HashString { get { try { return GetHashString() ?? ""; } catch { return ""; } } }
        public int ParameterCount => parameters.Count;
        public ContractParameter GetParameter(int index) => parameters[index];
        public IEnumerable<ContractParameter> AllParameters { get { foreach (var p in parameters) { yield return p; foreach (var c in p.AllParameters) yield return c; } } }

        protected virtual string GetHashString() { return GetType().Name; }
        protected virtual string GetTitle() { return GetType().Name; }
        protected virtual string GetNotes() { return ""; }
        protected virtual void OnUpdate() { }
        protected virtual void OnRegister() { }
        protected virtual void OnUnregister() { }
        protected virtual void OnLoad(ConfigNode node) { }
        protected virtual void OnSave(ConfigNode node) { }
        protected virtual void OnParameterStateChange(ContractParameter p) { }

        internal void Attach(Contract root, IContractParameterHost parent) { Root = root; Parent = parent; foreach (var p in parameters) p.Attach(root, this); }
        public ContractParameter AddParameter(ContractParameter p, string id = null)
        {
            p.Attach(Root, this);
            if (id != null) p.ID = id;
            parameters.Add(p);
            return p;
        }

        protected void SetComplete() { SetState(ParameterState.Complete); }
        protected void SetIncomplete() { SetState(ParameterState.Incomplete); }
        protected void SetFailed() { SetState(ParameterState.Failed); }
        void SetState(ParameterState s)
        {
            if (State == s) return;
            State = s;
            if (Parent is ContractParameter pp) { try { pp.OnParameterStateChange(this); } catch (Exception e) { Debug.LogException(e); } }
            Root?.ParameterStateChanged(this);
        }

        bool registered;
        internal void Update()
        {
            if (!registered) { registered = true; try { OnRegister(); } catch (Exception e) { Debug.LogException(e); } }
            foreach (var p in parameters.ToArray()) p.Update();
            if (!Enabled) return;
            try { OnUpdate(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal void Save(ConfigNode node)
        {
            node.AddValue("name", GetType().Name);
            node.AddValue("state", State.ToString());
            if (ID != null) node.AddValue("id", ID);
            node.AddValue("optional", Optional);
            try { OnSave(node); } catch (Exception e) { Debug.LogException(e); }
            foreach (var p in parameters) p.Save(node.AddNode("PARAM"));
        }
        internal static ContractParameter Create(ConfigNode node)
        {
            Type t = ContractSystem.FindType(node.GetValue("name"), typeof(ContractParameter));
            if (t == null) return null;
            try { return (ContractParameter)Activator.CreateInstance(t); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }
        internal void LoadState(ConfigNode node)
        {
            ParameterState s; if (Enum.TryParse(node.GetValue("state"), true, out s)) State = s;
            ID = node.GetValue("id");
            Optional = SciText.B(node, "optional", false);
            try { OnLoad(node); } catch (Exception e) { Debug.LogException(e); }
            foreach (ConfigNode pn in node.GetNodes("PARAM"))
            {
                ContractParameter p = Create(pn);
                if (p != null) { AddParameter(p); p.LoadState(pn); }
            }
        }
        public override string ToString() => Title + " [" + State + "]";
    }

    // Keeps the offered, active and finished contracts. Offers new contracts of every Contract type when a scene
    // opens, every GenerateInterval seconds of game time and after a contract finishes.
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
    public class ContractSystem : ScenarioModule
    {
        public static ContractSystem Instance { get; private set; }
        public List<Contract> Contracts = new List<Contract>();
        public List<Contract> ContractsFinished = new List<Contract>();
        public static int MaxOffersPerType = 3;
        public static double GenerateInterval = 21600;
        double lastGenerate = double.NegativeInfinity;
        bool generatePending = true;
        int seed = 1;

        public static List<Type> ContractTypes => AssemblyLoader.AllTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(Contract).IsAssignableFrom(t) && t != typeof(Contract) && t.GetConstructor(Type.EmptyTypes) != null).ToList();
        internal static Type FindType(string name, Type baseType)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return AssemblyLoader.AllTypes().FirstOrDefault(t => t.Name == name && baseType.IsAssignableFrom(t) && !t.IsAbstract);
        }

        public override void OnAwake() { if (SciText.ModeHas(true, false)) Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        // Host: offers contracts now; returns how many new ones were offered.
        public int GenerateContracts()
        {
            int made = 0;
            lastGenerate = SciText.UT();
            generatePending = false;
            foreach (Type t in ContractTypes)
            {
                for (int tries = 0; tries < MaxOffersPerType; tries++)
                {
                    if (Contracts.Count(c => c.GetType() == t && c.ContractState == Contract.State.Offered) >= MaxOffersPerType) break;
                    Contract c = Contract.Generate(t, Contract.ContractPrestige.Significant, seed++, Contract.State.Generated);
                    if (c == null) break;
                    string hash = c.HashString;
                    if (Contracts.Any(o => o.GetType() == t && o.HashString == hash)) break;
                    Contracts.Add(c);
                    c.Offer();
                    Console.WriteLine("[Contracts] offered: " + c.Title);
                    made++;
                }
            }
            return made;
        }
        // Host: makes one contract of a type and offers it (null when it cannot be generated).
        public Contract GenerateContract(Type t, Contract.ContractPrestige prestige = Contract.ContractPrestige.Significant)
        {
            Contract c = Contract.Generate(t, prestige, seed++, Contract.State.Generated);
            if (c == null) return null;
            Contracts.Add(c);
            c.Offer();
            return c;
        }
        public List<T> GetContracts<T>() where T : Contract => Contracts.OfType<T>().ToList();
        public T[] GetCurrentContracts<T>() where T : Contract => Contracts.OfType<T>().Where(c => c.ContractState == Contract.State.Active || c.ContractState == Contract.State.Offered).ToArray();
        public T[] GetCurrentActiveContracts<T>() where T : Contract => Contracts.OfType<T>().Where(c => c.ContractState == Contract.State.Active).ToArray();

        internal void Finished(Contract c)
        {
            if (Contracts.Remove(c) || !ContractsFinished.Contains(c)) ContractsFinished.Add(c);
            generatePending = true;
        }

        void Update()
        {
            if (Instance != this) return;
            foreach (Contract c in Contracts.ToArray())
            {
                try { c.Update(); } catch (Exception e) { Debug.LogException(e); }
            }
            if (generatePending || SciText.UT() - lastGenerate >= GenerateInterval) GenerateContracts();
        }

        // Mission Control at the space centre: the offered contracts, each with an "Accept: <title>" button.
        void OnGUI()
        {
            if (Instance != this || HighLogic.LoadedScene != GameScenes.SPACECENTER) return;
            var offered = Contracts.Where(c => c.ContractState == Contract.State.Offered).ToList();
            if (offered.Count == 0) return;
            GUILayout.Window(0x4D43, new Rect(40, 40, 420, 300), id =>
            {
                foreach (Contract c in offered)
                {
                    GUILayout.Label(c.Title);
                    if (GUILayout.Button("Accept: " + c.Title)) c.Accept();
                }
            }, "Mission Control");
        }

        public override void OnLoad(ConfigNode node)
        {
            Contracts.Clear(); ContractsFinished.Clear();
            int s; if (int.TryParse(node.GetValue("seed"), out s)) seed = s;
            ConfigNode cn = node.GetNode("CONTRACTS");
            if (cn != null)
            {
                foreach (ConfigNode n in cn.GetNodes("CONTRACT")) { var c = LoadOne(n); if (c != null) Contracts.Add(c); }
                foreach (ConfigNode n in cn.GetNodes("CONTRACT_FINISHED")) { var c = LoadOne(n); if (c != null) ContractsFinished.Add(c); }
            }
            generatePending = true;
            GameEvents.Contract.onContractsLoaded.Fire();
        }
        static Contract LoadOne(ConfigNode n)
        {
            Type t = FindType(n.GetValue("type"), typeof(Contract));
            if (t == null) return null;
            try { return Contract.Load((Contract)Activator.CreateInstance(t), n); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }
        public override void OnSave(ConfigNode node)
        {
            node.AddValue("seed", seed);
            ConfigNode cn = node.AddNode("CONTRACTS");
            foreach (Contract c in Contracts) c.Save(cn.AddNode("CONTRACT"));
            foreach (Contract c in ContractsFinished) c.Save(cn.AddNode("CONTRACT_FINISHED"));
        }
    }
}
