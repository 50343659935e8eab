using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    /// <summary>
    /// A device on the network
    /// </summary>
    public class Asset
    {
        /// <summary>
        /// Unique id of the asset
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Parameters of the asset, such as IP_ADDRESS
        /// </summary>
        public List<AssetParameter> Parameters { get; set; } = new List<AssetParameter>();

        /// <summary>
        /// Get a parameter by name
        /// </summary>
        /// <param name="name">Name of the parameter</param>
        /// <returns>The parameter, or null when the asset has none of that name</returns>
        public AssetParameter GetParameter(string name)
        {
            return Parameters.Find(parameter => parameter.Name == name);
        }
    }

    /// <summary>
    /// A named value of an asset
    /// </summary>
    public class AssetParameter
    {
        /// <summary>
        /// Name of the parameter
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Value of the parameter
        /// </summary>
        public object Value { get; set; }
    }
}
