/*
 * Wraps only the data array of a reply, reading it as AlgoOrderDetail items; code and msg keys, if
 * present, are skipped by default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace AlgoOrderModels
{
    internal sealed class ItemsEnvelope
    {
        private List<AlgoOrderDetail> _data;
        [JsonPropertyName("data")]
        public List<AlgoOrderDetail> Data
        {
            get { return _data; }
            set { _data = value; }
        }
    }
}
