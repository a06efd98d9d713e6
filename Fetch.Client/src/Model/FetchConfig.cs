/*
 * Holds a fetch configuration: an identity, owner and timestamps wrapping data made of a name, a
 * default rule and a list of exceptions. Each exception matches on hostname, message, severity and
 * facilities, and carries transfer rules built from a set of provider ids. Value equality cascades
 * down the tree: config to data, data to each exception, and each exception to its transfer rules.
 * The collection comparisons use LINQ Except, which hashes elements, so each type's GetHashCode
 * has to agree with its Equals.
 */
using SyslogDecode.Model;
using System.Diagnostics.CodeAnalysis;

namespace Fetch.Client.Model
{
    public class FetchConfig
    {
        public Guid Id { get; set; }

        public Guid Owner { get; set; }

        public DateTimeOffset Created { get; set; }

        public DateTimeOffset? Updated { get; set; }

        /// <summary>
        /// The initialiser lets a new config compare without a null check on its own side. Equals
        /// also calls x.Data.Equals, so the other config's Data must be non-null too.
        /// </summary>
        public FetchConfigData Data { get; set; } = new FetchConfigData();

        /// <summary>
        /// Null-aware so comparing two nulls is true and a null left side never throws.
        /// </summary>
        public static bool operator ==(FetchConfig lhs, FetchConfig rhs) => lhs is not null ? lhs.Equals(rhs) : rhs is null;

        public static bool operator !=(FetchConfig lhs, FetchConfig rhs) => !(lhs == rhs);

        public override int GetHashCode() => HashCode.Combine(Id, Owner, Created, Updated, Data);

        public override bool Equals(object? obj)
        {
            if (obj is not FetchConfig x)
                return false;

            // Created and Updated take part, so a config that is saved again with the same rules
            // still counts as changed.
            return x.Id == Id && x.Owner == Owner && x.Created == Created && x.Updated == Updated
                && x.Data.Equals(Data);
        }
    }

    public class FetchConfigData
    {
        public string? Name { get; set; }

        public DefaultRuleSetting DefaultRuleSetting { get; set; }

        /// <summary>
        /// Except groups these elements by TransferException.GetHashCode and then Equals, so the
        /// set comparison in Equals depends on both methods agreeing.
        /// </summary>
        public ICollection<TransferException> Exceptions { get; set; } = new List<TransferException>();

        public static bool operator ==(FetchConfigData lhs, FetchConfigData rhs) => lhs is not null ? lhs.Equals(rhs) : rhs is null;

        public static bool operator !=(FetchConfigData lhs, FetchConfigData rhs) => !(lhs == rhs);

        public override int GetHashCode() => HashCode.Combine(Name, DefaultRuleSetting, Exceptions);

        public override bool Equals(object? obj)
        {
            if (obj is not FetchConfigData x)
                return false;

            // Count plus Except treats Exceptions as a set: order is ignored, but lists like {a,
            // a, b} and {a, b, b} compare equal.
            return x.Name == Name && x.DefaultRuleSetting.Equals(DefaultRuleSetting)
                && x.Exceptions.Count == Exceptions.Count
                && !x.Exceptions.Except(Exceptions).Any();
        }
    }

    public class TransferRules
    {
        public bool EnableProviders { get; set; }
        public bool BlockOnNoProviders { get; set; }
        public bool BlockOnUnknownProvider { get; set; }
        /// <summary>
        /// Providers has no initialiser, and Equals and GetHashCode both enumerate it, so it must
        /// be assigned before either is called.
        /// </summary>
        public IEnumerable<Guid> Providers { get; set; }

        public static bool operator ==(TransferRules lhs, TransferRules rhs) => lhs is not null ? lhs.Equals(rhs) : rhs is null;

        public static bool operator !=(TransferRules lhs, TransferRules rhs) => !(lhs == rhs);

        /// <summary>
        /// Summing hashes makes the result independent of Providers order, matching the order-free
        /// Equals.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(EnableProviders, BlockOnNoProviders, BlockOnUnknownProvider,
            Providers.Aggregate(0, (acc, x) => unchecked(acc + x.GetHashCode())));

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            if (obj is not TransferRules x)
                return false;

            // Count() and Except each walk Providers, so a lazy sequence is enumerated more than
            // once. For example, {a, b} against {b, a} gives equal counts and an empty Except, so
            // the rules are equal.
            return x.EnableProviders == EnableProviders && x.BlockOnNoProviders == BlockOnNoProviders
                && x.BlockOnUnknownProvider == BlockOnUnknownProvider
                && x.Providers.Count() == Providers.Count()
                && !x.Providers.Except(Providers).Any();
        }
    }

    public class TransferException
    {
        public string? Hostname { get; set; }
        public string? Message { get; set; }
        public Severity Severity { get; set; }
        /// <summary>
        /// Facilities is compared the same way as Exceptions, by count plus Except, and must be
        /// non-null for Equals and GetHashCode.
        /// </summary>
        public ICollection<Facility> Facilities { get; set; }
        public TransferRules TransferRule { get; set; }

        public static bool operator ==(TransferException lhs, TransferException rhs) => lhs is not null ? lhs.Equals(rhs) : rhs is null;

        public static bool operator !=(TransferException lhs, TransferException rhs) => !(lhs == rhs);

        /// <summary>
        /// Facilities are summed for the same reason, so equal exceptions in any facility order
        /// hash the same.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(
                    Hostname,
                    Message,
                    Severity,
                    Facilities.Sum(x => x.GetHashCode()),
                    TransferRule);

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            if (obj is not TransferException x)
                return false;

            // TransferRule.Equals is called on the other exception's rule, which in turn compares
            // provider sets. TransferRule must therefore be set on both sides.
            return x.Hostname == Hostname && x.Message == Message && x.Severity == Severity
                        && x.Facilities.Count == Facilities.Count
                        && !x.Facilities.Except(Facilities).Any()
                        && x.TransferRule.Equals(TransferRule);
        }
    }

    /// <summary>
    /// BlockAll is the first member and so has the value 0, which makes a new FetchConfigData
    /// default to BlockAll.
    /// </summary>
    public enum DefaultRuleSetting
    { 
        BlockAll,
        AllowAll
    }
}
