/*
 * Entity row pairing a numeric zip code with its API key.
 */
namespace RouterServices.DataContext
{
    public class ServiceTitanZipCode
    {
        public int Id { get; set; }
        public int ZipCode { get; set; }
        public string ApiKey { get; set; }
    }
}
