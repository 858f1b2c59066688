/*
 * Patient record states, with Active as the zero default.
 */
namespace PelviTro.Domain.Patients;

public enum PatientStatus { Active, Inactive, Archived }
