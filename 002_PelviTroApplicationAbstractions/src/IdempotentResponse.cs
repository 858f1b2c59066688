/*
 * Pairs an integer status with an optional body as one immutable value.
 */
namespace PelviTro.Application.Abstractions;

public readonly record struct IdempotentResponse(int Status, string? Body);
