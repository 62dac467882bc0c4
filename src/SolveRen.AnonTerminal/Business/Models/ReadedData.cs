/*
 * Carries one read result: an untyped payload, an optional Guid, and a type tag defaulting to
 * Student.
 */
using System;

namespace Business.Models;

public class ReadedData
{
    public const string DataTypeStudent = "Student";
    public const string DataTypePersonnel = "Personnel";

    public object? Payload { get; set; }
    public Guid? GuidId { get; set; }
    public string DataType { get; set; } = DataTypeStudent;
}
