// Stand-in for the product search service's reply types (QueryResponses and what it holds), with the members the REST client reads.
using System.Collections.Generic;

namespace KeteraResponse
{
    public class QueryResponses
    {
        public List<Response> responses { get; set; }
    }

    public class Response
    {
        public string queryID { get; set; }
        public List<Summary> summary { get; set; }
        public List<Matches> matches { get; set; }
    }

    public class Summary
    {
        public List<Timing> timing { get; set; }
        public List<Matching> matching { get; set; }
    }

    public class Timing
    {
        public string timestamp { get; set; }
        public string queryDurationMS { get; set; }
    }

    public class Matching
    {
        public string matchesReturned { get; set; }
        public string totalMatches { get; set; }
    }

    public class Matches
    {
        public List<Match> match { get; set; }
    }

    public class Match
    {
        public List<Field> field { get; set; }
    }

    public class Field
    {
        public string field { get; set; }
        public string Value { get; set; }
    }
}
