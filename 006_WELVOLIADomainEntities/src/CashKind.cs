/*
 * Fixed Turkish strings for a cash transaction's Kind; the literal is the value itself, so editing
 * its text changes what Kind holds, while renaming the constant does not.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using WELVOLIA.Domain.Common;

namespace WELVOLIA.Domain.Entities;

/// <summary>Kasa işlem türleri — <see cref="CashTransaction.Kind"/>.</summary>
public static class CashKind
{
    public const string Payment = "Tahsilat";
    public const string Expense = "Gider";
    public const string Transfer = "Devir";
    public const string ManualIn = "Elle giriş";
    public const string ManualOut = "Elle çıkış";
    public const string CountDifference = "Sayım farkı";
}
