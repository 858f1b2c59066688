/*
 * Ways a payment can be made: cash, card or bank transfer.
 */
namespace PelviTro.Domain.Billing;

public enum PaymentMethod { Cash, Card, BankTransfer }
