/*
 * Maps an action name to one of five coarse categories using only its prefix before the first dot.
 */
using System;

namespace PelviTro.Application.Audit;

/// <summary>Derives the coarse Activity-log category from an action name.</summary>
public static class AuditCategory
{
    public static string Of(string action)
    {
        var dot = action.IndexOf('.');
        // With a leading dot or no dot, the whole name is the prefix; "invoice.void" gives
        // "invoice", hence "billing".
        var prefix = dot > 0 ? action[..dot] : action;
        return prefix switch
        {
            "invoice" or "payment" or "cashbox" or "expense" => "billing",
            "patient" or "prescription" or "lab" or "gdpr" or "appointment" or "inventory" => "clinical",
            "user" or "role" or "auth" or "login" => "auth",
            "catalog" or "sync" or "settings" or "module" or "backup" => "settings",
            _ => "other",
        };
    }
}
