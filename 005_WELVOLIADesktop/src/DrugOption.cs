/*
 * A selectable drug whose tip shows its stock, plus its group when one is set.
 */
namespace WELVOLIA.Desktop;

public sealed record DrugOption(string Id, string Name, string? Group, string Stock)
{
    public string Tip => Group != null ? $"{Stock} · {Group} grubu" : Stock;
}
