/*
 * Immutable record holding a key, an integer channel and body text; instances compare by value.
 */
namespace PelviTro.Shared.Contracts;

public sealed record TemplateListItem(string Key, int Channel, string Body);
