/*
 * Smoking history values, with Unknown as the zero default.
 */
namespace PelviTro.Domain.Patients;

public enum SmokingStatus { Unknown = 0, Never, Former, Current }
