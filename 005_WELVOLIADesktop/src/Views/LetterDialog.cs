/*
 * Immutable records hold one picked drug, and one picked disease with its drugs and plan lines.
 */
namespace WELVOLIA.Desktop.Views;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

public sealed record PickedDrug(string ProductId, string Name, string Dose, string Days, string Group);
/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record PickedDisease(string Name, IReadOnlyList<PickedDrug> Drugs, IReadOnlyList<string> Plan);
