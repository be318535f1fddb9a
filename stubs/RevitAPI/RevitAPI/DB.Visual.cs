/*
 * Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.DB.Visual): the rendering-asset classes
 * the texture applicator edits. Asset -> AssetProperties -> AssetProperty is one class chain, and
 * each typed property derives directly from AssetProperty (a distance is not a double).
 */
using System;

namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty : IDisposable
    {
        internal AssetProperty() { }
        public string Name => throw StandIn.Unavailable();
        public int NumberOfConnectedProperties => throw StandIn.Unavailable();
        public AssetProperty GetConnectedProperty(int index) => throw StandIn.Unavailable();
        public Asset GetSingleConnectedAsset() => throw StandIn.Unavailable();
        public void AddConnectedAsset(string schemaId) => throw StandIn.Unavailable();
        /// <summary>
        /// Dispose does nothing here, whereas Revit's releases the native object it wraps.
        /// </summary>
        public void Dispose() { }
    }

    public class AssetProperties : AssetProperty
    {
        internal AssetProperties() { }
        public AssetProperty FindByName(string name) => throw StandIn.Unavailable();
        public int Size => throw StandIn.Unavailable();
        public AssetProperty this[int index] => throw StandIn.Unavailable();
    }

    public class Asset : AssetProperties { internal Asset() { } }

    public class AssetPropertyDouble : AssetProperty
    {
        internal AssetPropertyDouble() { }
        public double Value { get => throw StandIn.Unavailable(); set => throw StandIn.Unavailable(); }
        public bool IsValidValue(double value) => throw StandIn.Unavailable();
    }

    public class AssetPropertyFloat : AssetProperty
    {
        internal AssetPropertyFloat() { }
        /// <summary>
        /// This Value is write-only here, as are the Distance, Boolean and String values below.
        /// Revit lets them be read too.
        /// </summary>
        public float Value { set => throw StandIn.Unavailable(); }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        internal AssetPropertyDistance() { }
        public double Value { set => throw StandIn.Unavailable(); }
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        internal AssetPropertyBoolean() { }
        public bool Value { set => throw StandIn.Unavailable(); }
    }

    public class AssetPropertyString : AssetProperty
    {
        internal AssetPropertyString() { }
        public string Value { set => throw StandIn.Unavailable(); }
        public bool IsValidValue(string value) => throw StandIn.Unavailable();
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        internal AssetPropertyDoubleArray4d() { }
        public void SetValueAsColor(Color color) => throw StandIn.Unavailable();
    }

    public class AppearanceAssetEditScope : IDisposable
    {
        public AppearanceAssetEditScope(Document document) => throw StandIn.Unavailable();
        public Asset Start(ElementId assetElementId) => throw StandIn.Unavailable();
        public void Commit(bool updateRenderingMaterial) => throw StandIn.Unavailable();
        public void Dispose() { }
    }
}
