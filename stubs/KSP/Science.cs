// Stand-in (KSP): skeleton types of this area.
public class ScienceData { }
public interface IScienceDataContainer { }

namespace Contracts
{
    public class Contract
    {
        public enum ContractPrestige { Trivial, Significant, Exceptional }
        public enum State { Generated, Offered, OfferExpired, Declined, Cancelled, Active, Completed, DeadlineExpired, Failed, Withdrawn }
        protected virtual bool Generate() { return false; }
        public virtual bool CanBeCancelled() { return true; }
        public virtual bool CanBeDeclined() { return true; }
        public virtual bool MeetRequirements() { return true; }
        protected virtual string GetHashString() { return ""; }
        protected virtual string GetTitle() { return ""; }
        protected virtual string GetDescription() { return ""; }
        protected virtual string GetSynopsys() { return ""; }
        protected virtual string MessageCompleted() { return ""; }
        protected virtual void OnCompleted() { }
        protected virtual void OnLoad(ConfigNode node) { }
        protected virtual void OnSave(ConfigNode node) { }
    }

    public class ContractParameter
    {
        protected virtual string GetHashString() { return ""; }
        protected virtual string GetTitle() { return ""; }
        protected virtual void OnUpdate() { }
        protected virtual void OnLoad(ConfigNode node) { }
        protected virtual void OnSave(ConfigNode node) { }
    }
}
