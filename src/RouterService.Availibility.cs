/*
 * Answers scheduling questions for a product and zip code: which dates are open, and how much
 * capacity each day has, with its time slots. Each availability method first calls
 * IsServiceTitanUser, which also stores the apiKey that every later call in that branch reads.
 * When it matches, the StAvailibilityApi endpoint is queried by business unit. Otherwise an
 * AvailibilityApi or AvailibilityDetailedApi endpoint is called with product and zip. The two
 * GetAvailibility overloads also need serviceTitanSwitch to be on. Every response is read as JSON
 * through HttpClient, blocking on each task. GetPublicHolidays feeds holiday dates to two of the
 * business-unit branches.
 */
namespace RouterServices
{
    using ModelServices.Libraries;
    using ModelServices.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    public partial class RouterService : IRouterService
    {
        /// <summary>
        /// Gets the availibility.
        /// </summary>
        /// <param name="productRefId">The product reference identifier.</param>
        /// <param name="zipCode">The zip code.</param>
        /// <param name="startDate">The start date.</param>
        /// <returns>System.Threading.Tasks.Task&lt;System.Collections.IList&gt;.</returns>
        public async Task<IList> GetAvailibility(string productRefId, string zipCode, string startDate)
        {
            // Passed to Logger.Audit as the source tag for the request URL entry below.
            const string source = "GetAvailibility";

            List<DateTime> availableDateCollection = new List<DateTime>();

            Task<List<DateTime>> getDateCollection = null;
            // DateTime.Parse runs before the try, so an unparsable startDate throws to the caller
            // and never reaches the fallback list built in the catch.
            DateTime fromDate = DateTime.Parse(startDate);
            // The window end is two months after the requested date and is taken before any Sunday
            // shift. A Sunday request for the 3rd queries Monday the 4th through the 3rd two
            // months later.
            DateTime endDate = fromDate.AddMonths(2);

            try
            {
                // IsServiceTitanUser is evaluated even when serviceTitanSwitch is off, because it
                // sits on the left of &&. It stores the matched apiKey on the instance, and
                // GetBusinessUnit and the query string below read it. Both tests must be true to
                // use the business-unit endpoint; otherwise the AvailibilityApi endpoint answers
                // with plain dates.
                if (this.IsServiceTitanUser(zipCode, productRefId) && this.serviceTitanSwitch)
                {
                    // The business unit is looked up with the apiKey just loaded and is
                    // concatenated into the query string as is.
                    var businessUnitId = CommonMethods.GetBusinessUnit(productRefId, this.apiKey);

                    // Only the start moves off Sunday here. Sundays inside the window are removed
                    // after the response is read.
                    if (fromDate.DayOfWeek == DayOfWeek.Sunday)
                    {
                        fromDate = fromDate.AddDays(1);
                    }

                    using (HttpClient client = new HttpClient())
                    {
                        // Both dates go into the query through DateTime's default ToString, so
                        // their text follows the current culture's format.
                        string availibilityApi = ConfigurationManager.AppSettings["StAvailibilityApi"] +
                            "filter.dateTime=" + fromDate +
                            "&filter.endDateTime=" + endDate +
                            "&filter.businessUnitId=" + businessUnitId;

                        // The audit entry is written before the API key is appended, so the logged
                        // URL carries only the filters.
                        Logger.Audit(businessUnitId, source, string.Format(" STAvailApi: {0}", availibilityApi));

                        availibilityApi += "&serviceTitanApiKey=" + this.apiKey;

                        client.BaseAddress = new Uri(availibilityApi);
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                        // GetAsync and ReadAsAsync run on the thread pool and are blocked on with
                        // Result and Wait. Any failure there, including a body that is not the
                        // expected JSON, surfaces as an exception that the catch below turns into
                        // the fallback list.
                        Task<HttpResponseMessage> response = Task.Run(() => client.GetAsync(availibilityApi).Result);
                        Task<AvailibilityModel> availablity = Task.Run(() => response.Result.Content.ReadAsAsync<AvailibilityModel>().Result);
                        availablity.Wait();

                        // Only the first data entry is read: the ranges with availability set give
                        // their dates, each once. If data is empty, FirstOrDefault yields null and
                        // the next line throws, which also ends in the fallback list.
                        List<DateTime> dates = availablity.Result.data.ToArray().Select(r => r.ranges.Where(d => d.availability).Select(a => a.date).Distinct().ToList()).FirstOrDefault();

                        dates = dates.Where(d => d.DayOfWeek != DayOfWeek.Sunday).ToList();

                        availableDateCollection.AddRange(dates);
                    }

                    // Holidays are read from the database on every call. Except also drops
                    // duplicates and compares whole DateTime values, so a holiday removes a date
                    // only when the time parts match as well.
                    var holidays = this.GetPublicHolidays();

                    availableDateCollection = availableDateCollection.Except(holidays).ToList();

                    // The finished list is wrapped in a task so that both branches end at the same
                    // await.
                    getDateCollection = Task.Run(() => availableDateCollection);
                }
                else
                {
                    using (HttpClient client = new HttpClient())
                    {
                        // This branch passes startDate as received. The parse, Sunday shift and
                        // two-month window used above do not apply here, and the endpoint chooses
                        // the range itself.
                        string availibilityApi = ConfigurationManager.AppSettings["AvailibilityApi"] +
                            "ProductRefID=" + productRefId +
                            "&ZipCode=" + zipCode +
                            "&StartDate=" + startDate;

                        Logger.Audit(string.Format("Zipcode: {0}", zipCode), source, string.Format("eucAvailApi: {0}", availibilityApi));

                        client.BaseAddress = new Uri(availibilityApi);
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                        Task<HttpResponseMessage> response = Task.Run(() => client.GetAsync(availibilityApi).Result);
                        // The body is read directly as a list of dates; no Sunday or holiday
                        // filtering happens on this path.
                        getDateCollection = Task.Run(() => response.Result.Content.ReadAsAsync<List<DateTime>>().Result);
                        getDateCollection.Wait();
                    }
                }
            }
            catch (Exception ex)
            {
                // A network, deserialization or database failure in either branch is logged here
                // and answered with a generated list instead of an error.
                Logger.Error(string.Format("Availibility Error : ProductRef: {0}, Zip: {1}, StartDate: {2} Error: {3}", productRefId, zipCode, startDate, ex.Message), ex);

                List<DateTime> results = new List<DateTime>();

                // Giving 1 for last numeric value of last results because it will return first available date after current date.
                for (int i = 1; i < 60; i++)
                {
                    // The fallback dates are now plus 1 through 59 days, 59 entries that keep the
                    // current time of day and include Sundays and holidays. For example, at 10:30
                    // on the 1st the list runs from 10:30 on the 2nd onward.
                    results.Add(DateTime.Now.AddDays(i));
                }

                return results;
            }

            // Awaits the task set by whichever branch ran. In both branches it has already
            // completed, so this returns at once.
            return await getDateCollection;
        }

        /// <summary>
        /// Gets the availibility.
        /// </summary>
        /// <param name="productRefId">The product reference identifier.</param>
        /// <param name="zipCode">The zip code.</param>
        /// <returns>System.Threading.Tasks.Task&lt;System.Collections.Generic.List&lt;ModelServices.Models.AvailabilityInfo&gt;&gt;.</returns>
        public async Task<List<AvailabilityInfo>> GetAvailibility(string productRefId, string zipCode)
        {
            // Holds whichever result a branch produces. The catch below does not assign it.
            Task<List<ModelServices.Models.AvailabilityInfo>> getDateCollection = null;
            List<AvailabilityInfo> availableDateCollection = new List<AvailabilityInfo>();
            // This checks six dates starting today. A Sunday is shifted to Monday.
            DateTime startDate = DateTime.Today;

            try
            {
                // Same routing test as the other overload. IsServiceTitanUser also loads the
                // apiKey used by GetBusinessUnit and by every request in the loop.
                if (this.IsServiceTitanUser(zipCode, productRefId) && this.serviceTitanSwitch)
                {
                    ModelServices.Models.BusinessUnit businessUnit = CommonMethods.GetBusinessUnit(productRefId, this.apiKey);

                    // Each of the six passes queries one day. A Sunday uses no pass of its own
                    // because it is moved to Monday before the request, so six non-Sunday days are
                    // checked.
                    for (int i = 0; i <= 5; i++)
                    {
                        if (startDate.DayOfWeek == DayOfWeek.Sunday)
                        {
                            startDate = startDate.AddDays(1);
                        }

                        using (HttpClient client = new HttpClient())
                        {
                            // Only a start date is sent, with no end date filter. The business
                            // unit object is concatenated into the query as is.
                            string availibilityApi = ConfigurationManager.AppSettings["StAvailibilityApi"] +
                                "filter.dateTime=" + startDate +
                                "&filter.businessUnitId=" + businessUnit +
                                "&serviceTitanApiKey=" + this.apiKey;

                            client.BaseAddress = new Uri(availibilityApi);
                            client.DefaultRequestHeaders.Accept.Clear();
                            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            // Each day is a separate blocking request on a new HttpClient, so this
                            // loop makes six calls in sequence.
                            Task<HttpResponseMessage> response = Task.Run(() => client.GetAsync(availibilityApi).Result);

                            Task<AvailibilityModel> availiblityResponse = Task.Run(() => response.Result.Content.ReadAsAsync<AvailibilityModel>().Result);
                            availiblityResponse.Wait();

                            // A day counts as available when some data entry's first range has
                            // availability set; later ranges of an entry are not examined. A day
                            // that fails this test is simply not added.
                            if (availiblityResponse.Result.data.ToArray().Where(a => a.ranges.Select(r => r.availability).FirstOrDefault()).FirstOrDefault() != null)
                            {
                                AvailabilityInfo resultOfStartDate = new AvailabilityInfo()
                                {
                                    IsAvailable = true,
                                    RequestedDate = startDate
                                };

                                availableDateCollection.Add(resultOfStartDate);
                            }

                            // Advances one day. Together with the Sunday shift above, a Saturday
                            // checked here leads to Monday on the next pass.
                            startDate = startDate.AddDays(1);
                        }
                    }

                    DateTime nextDate = default(DateTime);
                    // If no day was available, the filling starts after the last checked day.
                    DateTime availDate = availableDateCollection.LastOrDefault()?.RequestedDate ?? startDate.AddDays(-1);
                    // The fill tops the list up toward 60 entries. With 4 days found this is 57,
                    // and the loop adds days 1 through 56 after availDate, minus the 8 Sundays in
                    // that span, for 52 entries in all. Skipped Sundays are not replaced, so the
                    // list ends with fewer than 60 entries.
                    int remainingDaysCount = 60 - availableDateCollection.Count() + 1;

                    for (int i = 1; i < remainingDaysCount; i++)
                    {
                        // The fill starts the day after the last day found available, which may
                        // come before the last day checked. Every filled day is marked available
                        // without any request, and holidays are not checked in this method.
                        nextDate = availDate.AddDays(i);
                        if (nextDate.DayOfWeek != DayOfWeek.Sunday)
                        {
                            AvailabilityInfo resultOfCurrentDate = new AvailabilityInfo()
                            {
                                IsAvailable = true,
                                RequestedDate = nextDate
                            };

                            availableDateCollection.Add(resultOfCurrentDate);
                        }
                    }

                    // Wrapped in a task so that both branches reach the shared await.
                    getDateCollection = Task.Run(() => availableDateCollection);
                }
                else
                {
                    using (HttpClient client = new HttpClient())
                    {
                        // No date is sent; the endpoint chooses the range and returns
                        // AvailabilityInfo entries directly.
                        string availibilityApi = ConfigurationManager.AppSettings["AvailibilityApi"] +
                            "ProductRefID=" + productRefId +
                            "&ZipCode=" + zipCode;

                        client.BaseAddress = new Uri(availibilityApi);
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                        Task<HttpResponseMessage> response = Task.Run(() => client.GetAsync(availibilityApi).Result);
                        getDateCollection = Task.Run(() => response.Result.Content.ReadAsAsync<List<AvailabilityInfo>>().Result);
                        getDateCollection.Wait();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged here. Unlike the other overload, no fallback list is
                // built.
                Logger.Error("Override Availibility Error : <AvailabilityInfo> : " + ex.Message, ex);
            }

            return await getDateCollection;
        }

        /// <summary>
        /// Gets the capacity by zip code.
        /// </summary>
        /// <param name="productType">Type of the product.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="zipCode">The zip code.</param>
        /// <returns>IList&lt;ModelServices.Models.AvailabilityInfo&gt;.</returns>
        /// <exception cref="System.IO.InvalidDataException">
        /// End Date must be within 30 days of StartDate
        /// or
        /// Start Date can be at most one day in the past.
        /// or
        /// Invalid Zip Code
        /// or
        /// Unknown Product Type.
        /// </exception>
        public IList<AvailabilityInfo> GetCapacityByZipCode(string productType, DateTime startDate, DateTime endDate, string zipCode)
        {
            // Filled from the business-unit response and then walked below to group ranges into
            // days.
            Datum[] dataCollection;
            // Says whether the day being built may be marked available. It is recomputed whenever
            // a new date starts.
            var isBlockedDay = true;
            List<AvailabilityInfo> daterangeCollection = new List<AvailabilityInfo>();
            // The window may span at most 30 days. A start at midnight on the 1st allows an end up
            // to midnight on the 31st. Each of these checks throws InvalidDataException before any
            // lookup runs.
            if (endDate > startDate.AddDays(30))
            {
                    throw new InvalidDataException("End Date must be within 30 days of StartDate");
            }

            // A start of yesterday passes and anything earlier fails. With today the 10th, a start
            // on the 9th gives the 10th, which is not before today; a start on the 8th gives the
            // 9th and throws.
            if (startDate.AddDays(1) < DateTime.Now.Date)
            {
                throw new InvalidDataException("Start Date can be at most one day in the past.");
            }

            // Only the trimmed length is checked, so any five characters pass. A null zipCode
            // throws NullReferenceException here.
            if (zipCode.Trim().Length != 5)
            {
                throw new InvalidDataException("Invalid Zip Code");
            }

            Guid productRefId;
            // The product type is upper-cased and then matched against five names, each mapped to
            // one of the fixed product GUID fields. Any other name throws.
            switch (productType.ToUpper())
            {
                case "GARAGE":
                    productRefId = this.garageProductRefID;
                    break;
                case "CARPET":
                    productRefId = this.carpetProductRefID;
                    break;
                case "DUCT":
                    productRefId = this.ductProductRefID;
                    break;
                case "MAID":
                    productRefId = this.maidProductRefID;
                    break;
                case "HANDYMAN":
                    productRefId = this.handymanProductRefID;
                    break;
                default:
                    throw new InvalidDataException("Unknown Product Type.");
            }

            // Unlike the GetAvailibility overloads, this test is not combined with
            // serviceTitanSwitch. It also loads the apiKey that GetBusinessUnit and the query
            // below use.
            if (this.IsServiceTitanUser(zipCode, productRefId.ToString()))
            {
                var holidays = this.GetPublicHolidays();
                var productBusinessUnit = CommonMethods.GetBusinessUnit(productRefId.ToString(), this.apiKey);

                string availibilityApi = ConfigurationManager.AppSettings["StAvailibilityApi"];
                // Both dates are sent as yyyy-MM-dd, so only their date parts reach the endpoint.
                availibilityApi = availibilityApi + "filter.dateTime=" + startDate.ToString("yyyy-MM-dd");
                availibilityApi = availibilityApi + "&filter.endDateTime=" + endDate.ToString("yyyy-MM-dd");
                availibilityApi = availibilityApi + "&filter.businessUnitId=" + productBusinessUnit.id;
                availibilityApi = availibilityApi + "&serviceTitanApiKey=" + this.apiKey;

                using (HttpClient client = new HttpClient())
                {
                    client.BaseAddress = new Uri(availibilityApi);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // These are blocking reads as in the overloads, but this method has no catch,
                    // so any exception goes to the caller.
                    Task<HttpResponseMessage> response = Task.Run(() => client.GetAsync(availibilityApi).Result);

                    Task<AvailibilityModel> availiblityResponse = Task.Run(() => response.Result.Content.ReadAsAsync<AvailibilityModel>().Result);
                    availiblityResponse.Wait();
                    dataCollection = availiblityResponse.Result.data.ToArray();
                }

                // The first day is seeded from the first range of the first data entry, whatever
                // unit that entry belongs to. An empty response makes First throw.
                AvailabilityInfo daterange = new AvailabilityInfo()
                {
                    RequestedDate = dataCollection.First().ranges.First().date,
                    IsAvailable = false,
                    TimeSlots = new List<TimeSlotInfo>()
                };

                // A day can be marked available only if it is not Sunday, not a holiday and
                // strictly later than now, so today never qualifies.
                if (!daterange.RequestedDate.DayOfWeek.Equals(DayOfWeek.Sunday) && daterange.RequestedDate > DateTime.Now && !holidays.Contains(daterange.RequestedDate))
                {
                    isBlockedDay = false;
                }

                foreach (Datum data in dataCollection)
                {
                    // Only entries for the looked-up business unit are grouped; entries for other
                    // units are skipped entirely.
                    if (data.businessUnitId.Equals(productBusinessUnit.id))
                    {
                        foreach (Range range in data.ranges)
                        {
                            // When a new date starts, the previous day is flushed, unless the end
                            // of an earlier entry already added it.
                            if (!range.date.Equals(daterange.RequestedDate))
                            {
                                if (!daterangeCollection.Contains(daterange)) { daterangeCollection.Add(daterange); }

                                daterange = new AvailabilityInfo()
                                {
                                    RequestedDate = range.date,
                                    IsAvailable = false,
                                    TimeSlots = new List<TimeSlotInfo>()
                                };

                                isBlockedDay = true;

                                if (!daterange.RequestedDate.DayOfWeek.Equals(DayOfWeek.Sunday) && daterange.RequestedDate > DateTime.Now && !holidays.Contains(daterange.RequestedDate))
                                {
                                    isBlockedDay = false;
                                }
                            }

                            // Every range of the day becomes a time slot, available or not, with
                            // ":00" appended to its from and to values.
                            daterange.TimeSlots.Add(new TimeSlotInfo() { StartTime = range.from + ":00", EndTime = range.to + ":00" });

                            // A day becomes available as soon as one of its ranges is available
                            // and the day is not blocked. It is never switched back to
                            // unavailable.
                            if (range.availability && !isBlockedDay)
                            {
                                daterange.IsAvailable = true;
                            }
                        }

                        // The last open day is added after each matching entry, once. With no
                        // matching unit, the seeded first day is never added.
                        if (!daterangeCollection.Contains(daterange)) { daterangeCollection.Add(daterange); }
                    }
                }

                return daterangeCollection;
            }

            // For other zip codes the detailed endpoint returns the per-day list itself. Its dates
            // are formatted by ToShortDateString under the current culture.
            using (HttpClient client = new HttpClient())
            {
                string availibilityApi = ConfigurationManager.AppSettings["AvailibilityDetailedApi"] + "ProductRefID=" + productRefId + "&ZipCode=" + zipCode + "&StartDate=" + startDate.ToShortDateString() + "&EndDate=" + endDate.ToShortDateString();

                client.BaseAddress = new Uri(availibilityApi);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Blocks on Result directly rather than through Task.Run.
                HttpResponseMessage response = client.GetAsync(availibilityApi).Result;
                daterangeCollection = response.Content.ReadAsAsync<List<AvailabilityInfo>>().Result;
            }

            return daterangeCollection;
        }

        /// <summary>
        /// Gets the public holidays.
        /// </summary>
        /// <returns>IEnumerable&lt;DateTime&gt;.</returns>
        public IEnumerable<DateTime> GetPublicHolidays()
        {
            // Reads the same StConfigDataContainer connection string the constructor stores,
            // looked up again on every call.
            string dbConnectionString = ConfigurationManager.ConnectionStrings["StConfigDataContainer"].ToString();

            PublicHolidays holidays = new PublicHolidays();

            using (SqlConnection connection = new SqlConnection(dbConnectionString))
            {
                // The whole table is read on every call, with no date filter. Both holiday-aware
                // branches above call this once per request.
                string commandText = "SELECT [HolidayDate],[HolidayName]  FROM [ServiceTitanConfig].[dbo].[PublicHolidays]";
                using (SqlCommand Cmd = new SqlCommand(commandText, connection))
                {
                    connection.Open();
                    SqlDataReader reader = Cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        PublicHoliday holiday = new PublicHoliday()
                        {
                            HolidayDate = DateTime.Parse(reader["HolidayDate"].ToString()),
                            HolidayName = reader["HolidayName"].ToString()
                        };

                        holidays.PublicHolidaysList.Add(holiday);
                    }

                    connection.Close();
                }
            }

            // Only the dates are returned; the names collected above are dropped.
            return holidays.PublicHolidaysList.Select(d => d.HolidayDate).ToList();
        }
    }
}
