/*
 * Data shapes for discount types exchanged with the API: a full record as read back, an upsert
 * body that adds the fields a caller can set, and a one-field body for switching a type on or off.
 * None of these properties carry a JsonPropertyName attribute, so their JSON names follow the C#
 * names and the serializer's options.
 */
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class DiscountTypeRecord
{
    public string Code { get; set; } = "";
    public string? TypeLabel { get; set; }
    public decimal Value { get; set; }
    public string? ValueDisplay { get; set; }
    public bool RequiresId { get; set; }
    public string? IdLabel { get; set; }
    public string? IdPlaceholder { get; set; }
    public bool IsPhilhealth { get; set; }
    public List<string>? ModulesVisibility { get; set; }
    public bool RequiresApproval { get; set; }
    public bool RequiresVatExemption { get; set; }
    public bool IsSystem { get; set; }
    public int SortOrder { get; set; }
    public string? Description { get; set; }

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "percentage"; // percentage | fixed_amount
    public string AppliesTo { get; set; } = "transaction";
    /// <summary>
    /// Defaults to true, so a record whose JSON omits this key reads as active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public class UpsertDiscountTypeRequest : UpsertDiscountTypeCommonRequest
{
    public string Code { get; set; } = "";
    public string Type { get; set; } = "percentage";
    public string AppliesTo { get; set; } = "transaction";
    public bool RequiresId { get; set; }
    public string? IdLabel { get; set; }
    public string? IdPlaceholder { get; set; }
    public List<string>? ModulesVisibility { get; set; }
    public bool RequiresApproval { get; set; }
    public bool RequiresVatExemption { get; set; }
}

public class SetDiscountTypeActiveRequest
{
    public bool IsActive { get; set; }
}
