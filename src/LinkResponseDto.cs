/*
 * Shape of a Graph createLink response, read only down to link.webUrl, the address PublishFile
 * returns.
 */
using Newtonsoft.Json;

namespace Talneren.CloudFilePublisher
{
    class LinkResponseDto
    {
        [JsonProperty(PropertyName = "link")]
        public LinkDto Link { get; set; }
    }

    class LinkDto
    {
        [JsonProperty(PropertyName = "webUrl")]
        public string WebUrl { get; set; }
    }
}
