/*
 * Holds one config's provider rules, tied to MoveConfig through MoveConfigId, and gives them value
 * equality. Equals compares the three flags and the provider collection while ignoring Id,
 * MoveConfigId and MoveConfig, and GetHashCode uses only values Equals also checks, so equal rules
 * hash alike.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorriNo.Move.Client.Models.Enums;
using LorriNo.Move.Client.Models;

namespace LorriNo.Move.Client.Models;

public class TransferRules
{
    public int Id { get; set; }
    public bool EnableProviders { get; set; }
    public bool BlockOnNoProviders { get; set; }
    public bool BlockOnUnknownProvider { get; set; }
    public int MoveConfigId { get; set; }
    [ForeignKey("MoveConfigId")]
    public MoveConfig? MoveConfig { get; set; }
    public ICollection<Provider>? Providers { get; set; }

    /// <summary>
    /// Two null references are equal, and a null left side never reaches Equals.
    /// </summary>
    public static bool operator ==(TransferRules lhs, TransferRules rhs)
    {
        return lhs is null ? rhs is null : lhs.Equals(rhs);
    }

    public static bool operator !=(TransferRules lhs, TransferRules rhs) => !(lhs == rhs);

    public override bool Equals(object? obj)
    {
        if (obj is not TransferRules other)
        {
            return false;
        }

        // Providers match regardless of order: nothing in other's list may be missing from this
        // one under ProviderComparer, and the counts must agree. For example, {A, B} against {B,
        // A} is equal, while {A, B} against {A, C} leaves B after Except.
        return other.EnableProviders == EnableProviders &&
               other.BlockOnNoProviders == BlockOnNoProviders &&
               other.BlockOnUnknownProvider == BlockOnUnknownProvider &&
               !other.Providers.Except(Providers, new ProviderComparer()).Any() &&
               other.Providers.Count() == Providers.Count();
    }

    public override int GetHashCode()
    {
        int hashEnableProviders = EnableProviders.GetHashCode();
        int hashBlockOnNoProviders = BlockOnNoProviders.GetHashCode();
        int hashBlockOnUnknownProvider = BlockOnUnknownProvider.GetHashCode();
        // Only the provider count is hashed, since Equals compares the collection's contents
        // regardless of order and instance.
        int hashProviders = Providers.Count();

        return hashEnableProviders ^
            hashBlockOnNoProviders ^
            hashBlockOnUnknownProvider ^
            hashProviders;
    }
}
