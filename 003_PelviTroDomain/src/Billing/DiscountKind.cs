/*
 * Kinds of discount: a percentage or a fixed amount.
 */
namespace PelviTro.Domain.Billing;

public enum DiscountKind { Percent, Amount }
