/*
 * The direction of a cash movement, and whether a cashbox session is open or Z-closed.
 */
namespace PelviTro.Domain.Cashbox;

public enum CashMovementKind { In, Out }

public enum CashboxSessionStatus { Open, ZClosed }
