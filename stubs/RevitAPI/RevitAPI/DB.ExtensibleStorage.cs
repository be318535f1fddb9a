/*
 * Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.DB.ExtensibleStorage): the schema,
 * builder and entity the family loader uses to record a distributed asset identity on a family.
 */
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        internal Schema() { }
        public static Schema Lookup(Guid guid) => throw StandIn.Unavailable();
    }

    public class FieldBuilder { internal FieldBuilder() { } }

    public class SchemaBuilder
    {
        public SchemaBuilder(Guid guid) => throw StandIn.Unavailable();
        public SchemaBuilder SetSchemaName(string schemaName) => throw StandIn.Unavailable();
        public SchemaBuilder SetVendorId(string vendorId) => throw StandIn.Unavailable();
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => throw StandIn.Unavailable();
        public Schema Finish() => throw StandIn.Unavailable();
    }

    public class Entity
    {
        public Entity(Schema schema) => throw StandIn.Unavailable();
        public bool IsValid() => throw StandIn.Unavailable();
        public FieldType Get<FieldType>(string fieldName) => throw StandIn.Unavailable();
        public void Set<FieldType>(string fieldName, FieldType value) => throw StandIn.Unavailable();
    }
}
