using MongoDB.Bson;
using System;

namespace Cyrivel.Core.V2.Models
{
    /// <summary>One document of the a_exception_log collection, as LogHelper.LogMongoException writes it.</summary>
    public class ExceptionModel
    {
        public ObjectId Id { get; set; }
        public string Path { get; set; }
        public string User { get; set; }
        public string Exception { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    /// <summary>One document of the a_system_log collection, as LogHelper.LogMongo writes it.</summary>
    public class LogModel
    {
        public ObjectId Id { get; set; }
        public string Path { get; set; }
        public string User { get; set; }
        public string PosId { get; set; }
        public string Request { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
