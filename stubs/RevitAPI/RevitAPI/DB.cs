/*
 * Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.DB): documents, elements, views,
 * materials, families, transactions and the collector, with only the members the add-in calls.
 * Plain values (ElementId, Color) do their work here; anything that needs a model throws.
 * Enum values are Revit 2025's, except BuiltInParameter, whose numbers here are placeholders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This class is empty here. Revit's ElementSet is a collection of elements with insertion, a
    /// size and enumeration.
    /// </summary>
    public class ElementSet { }

    public class DocumentSet : IEnumerable
    {
        internal DocumentSet() { }
        public virtual IEnumerator GetEnumerator() => throw StandIn.Unavailable();
    }

    public class Document
    {
        internal Document() { }
        public bool IsValidObject => throw StandIn.Unavailable();
        public string PathName => throw StandIn.Unavailable();
        public string Title => throw StandIn.Unavailable();
        public bool IsLinked => throw StandIn.Unavailable();
        public bool IsFamilyDocument => throw StandIn.Unavailable();
        public View ActiveView => throw StandIn.Unavailable();
        public Autodesk.Revit.ApplicationServices.Application Application => throw StandIn.Unavailable();
        public Element GetElement(ElementId id) => throw StandIn.Unavailable();
        public void Paint(ElementId elementId, Face face, ElementId materialId) => throw StandIn.Unavailable();
        public bool LoadFamily(string filename, out Family family) => throw StandIn.Unavailable();
    }

    /// <summary>Revit ids compare by value: two ElementIds with the same number are equal.</summary>
    public class ElementId
    {
        public ElementId(long id) { Value = id; }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ElementId left, ElementId right) => !(left == right);
    }

    public class Element : IDisposable
    {
        internal Element() { }
        public ElementId Id => throw StandIn.Unavailable();
        public string Name => throw StandIn.Unavailable();
        public bool IsValidObject => throw StandIn.Unavailable();
        /// <summary>Revit's indexed property Parameter[BuiltInParameter], as C# sees it.</summary>
        public Parameter get_Parameter(BuiltInParameter parameterId) => throw StandIn.Unavailable();
        public Parameter LookupParameter(string name) => throw StandIn.Unavailable();
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => throw StandIn.Unavailable();
        public Entity GetEntity(Schema schema) => throw StandIn.Unavailable();
        public void SetEntity(Entity entity) => throw StandIn.Unavailable();
        public void Dispose() { }
    }

    public class ElementType : Element { internal ElementType() { } }

    public class View : Element
    {
        internal View() { }
        public ViewType ViewType => throw StandIn.Unavailable();
        public bool IsTemplate => throw StandIn.Unavailable();
        public string Title => throw StandIn.Unavailable();
    }

    public class ViewSheet : View { internal ViewSheet() { } }

    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5,
        DrawingSheet = 6, ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11,
        SystemBrowser = 12, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118,
        CostReport = 119, LoadsReport = 120, PresureLossReport = 121, ColumnSchedule = 122,
        PanelSchedule = 123, Walkthrough = 124, Rendering = 125, SystemsAnalysisReport = 126,
        Internal = 214
    }

    public class BrowserOrganization : Element
    {
        internal BrowserOrganization() { }
        public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document document) => throw StandIn.Unavailable();
        public static BrowserOrganization GetCurrentBrowserOrganizationForSheets(Document document) => throw StandIn.Unavailable();
        public IList<FolderItemInfo> GetFolderItems(ElementId elementId) => throw StandIn.Unavailable();
    }

    public class FolderItemInfo : IDisposable
    {
        internal FolderItemInfo() { }
        public string Name => throw StandIn.Unavailable();
        public void Dispose() { }
    }

    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        public FilteredElementCollector(Document document) => throw StandIn.Unavailable();
        public FilteredElementCollector OfClass(Type type) => throw StandIn.Unavailable();
        /// <summary>
        /// Revit's collector also offers filters such as OfCategory and
        /// WhereElementIsNotElementType. OfClass is the only one here.
        /// </summary>
        public virtual IEnumerator<Element> GetEnumerator() => throw StandIn.Unavailable();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>
    /// Revit's TransactionStatus also has states such as Pending and Error, which this enum lacks.
    /// </summary>
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

    public class Transaction : IDisposable
    {
        public Transaction(Document document, string name) => throw StandIn.Unavailable();
        public TransactionStatus Start() => throw StandIn.Unavailable();
        public TransactionStatus Commit() => throw StandIn.Unavailable();
        /// <summary>
        /// Dispose does nothing here. Revit rolls back a transaction that was started and not
        /// committed when it is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public class Reference
    {
        internal Reference() { }
        public ElementId ElementId => throw StandIn.Unavailable();
    }

    public class GeometryObject { internal GeometryObject() { } }

    public class Face : GeometryObject { internal Face() { } }

    public class Material : Element
    {
        internal Material() { }
        public static ElementId Create(Document document, string name) => throw StandIn.Unavailable();
        /// <summary>
        /// Material's properties here are write-only except AppearanceAssetId. Revit lets Color,
        /// Transparency, Smoothness, MaterialClass and UseRenderAppearanceForShading be read as
        /// well.
        /// </summary>
        public string MaterialClass { set => throw StandIn.Unavailable(); }
        public Color Color { set => throw StandIn.Unavailable(); }
        public int Transparency { set => throw StandIn.Unavailable(); }
        public int Smoothness { set => throw StandIn.Unavailable(); }
        public bool UseRenderAppearanceForShading { set => throw StandIn.Unavailable(); }
        public ElementId AppearanceAssetId { get => throw StandIn.Unavailable(); set => throw StandIn.Unavailable(); }
    }

    public class AppearanceAssetElement : Element
    {
        internal AppearanceAssetElement() { }
        public Autodesk.Revit.DB.Visual.Asset GetRenderingAsset() => throw StandIn.Unavailable();
        public AppearanceAssetElement Duplicate(string name) => throw StandIn.Unavailable();
    }

    public class Family : Element
    {
        internal Family() { }
        public ISet<ElementId> GetFamilySymbolIds() => throw StandIn.Unavailable();
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol() { }
        public bool IsActive => throw StandIn.Unavailable();
        public void Activate() => throw StandIn.Unavailable();
    }

    public class Parameter
    {
        internal Parameter() { }
        public bool IsReadOnly => throw StandIn.Unavailable();
        public StorageType StorageType => throw StandIn.Unavailable();
        /// <summary>
        /// Revit's Parameter.Set also takes an int and an ElementId. Only the string and double
        /// overloads exist here.
        /// </summary>
        public bool Set(string value) => throw StandIn.Unavailable();
        public bool Set(double value) => throw StandIn.Unavailable();
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    /// <summary>Only the names the add-in uses; the numbers are not Revit's.</summary>
    public enum BuiltInParameter
    {
        ALL_MODEL_DESCRIPTION = -1000001, ALL_MODEL_TYPE_COMMENTS, ALL_MODEL_INSTANCE_COMMENTS,
        ALL_MODEL_MANUFACTURER, ALL_MODEL_MODEL, ALL_MODEL_COST, ALL_MODEL_URL, KEYNOTE_PARAM,
        ALL_MODEL_MARK
    }

    public class Color : IDisposable
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>A colour built from three channels is always valid.</summary>
        public bool IsValid => true;
        public void Dispose() { }
    }
}
