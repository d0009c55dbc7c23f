using System.Collections.Generic;

namespace Contracts.Domain.Logic;

/// <summary>
/// This class holds per-LLM-model pricing configuration, including:
/// - Token-based pricing definitions (input, output, and cached tokens).
/// - Per-model margin configuration to apply to base token costs.
/// </summary>
public class ModelPricingConfig
{
    /// <summary>
    /// List of all configured LLM model pricings.
    /// </summary>
    public List<ModelTokenPrice> ModelPrices { get; set; } = new();
}

/// <summary>
/// Token-based pricing definition for a single LLM model.
/// </summary>
public class ModelTokenPrice
{
    /// <summary>
    /// Logical model name used as the key for this pricing entry.
    /// </summary>
    public string ModelName { get; set; } = string.Empty;

    /// <summary>
    /// Price in USD for input tokens (prompt tokens).
    /// </summary>
    public decimal InputTokenUsd { get; set; }

    /// <summary>
    /// Price in USD for output tokens (generated tokens).
    /// </summary>
    public decimal OutputTokenUsd { get; set; }

    /// <summary>
    /// Price in USD for cached input tokens (when applicable).
    /// </summary>
    public decimal CachedTokenUsd { get; set; }

    /// <summary>
    /// Margin percentage to apply on top of base token costs.
    /// </summary>
    public decimal MarginPercent { get; set; }

    /// <summary>
    /// Optional human-readable notes about this configuration.
    /// </summary>
    public string? Notes { get; set; }
}
