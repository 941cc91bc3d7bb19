/*
 * Turkish string constants a stock movement's Type can hold; the literal text is the value itself,
 * so editing it changes what Type carries.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using WELVOLIA.Domain.Common;

namespace WELVOLIA.Domain.Entities;

/// <summary>Stok hareket türleri — <see cref="StockMovement.Type"/>.</summary>
public static class StockMovementType
{
    public const string In = "Giriş";
    public const string Out = "Çıkış";
    public const string Sale = "Satış";
    public const string Use = "Kullanım";
    public const string Return = "İade";
    public const string Adjust = "Sayım düzeltme";
}
