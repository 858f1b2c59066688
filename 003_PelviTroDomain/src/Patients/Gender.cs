/*
 * Patient gender values, with Unknown as the zero default.
 */
namespace PelviTro.Domain.Patients;

public enum Gender { Unknown = 0, Male, Female, Other }
