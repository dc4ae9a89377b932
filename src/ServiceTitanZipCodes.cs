/*
 * Data-contract class with the same three members as the ServiceTitanZipCode entity, each marked
 * DataMember so WCF serialization carries it.
 */
using Newtonsoft.Json;
using RouterServices.DataContext;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;

namespace RouterServices
{
    [DataContract]
    public class ServiceTitanZipCodes
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int ZipCode { get; set; }

        [DataMember]
        public string ApiKey { get; set; }

    }
}
