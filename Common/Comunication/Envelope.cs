/*
 * Data-contract message that carries sender, receiver, type, station status and text, plus one
 * payload held as a JSON string. SetData and GetData convert the payload, so both sides must agree
 * on its type T.
 */
using System.Runtime.Serialization;
using ElreRo.Common.Extensions;

namespace ElreRo.Common.Comunication
{
    /// <summary>
    /// The message passed between the GUI, the hub and its stations; the payload travels as JSON.
    /// </summary>
    [DataContract]
    public class Envelope
    {
        [DataMember] public Station Sender { get; set; }
        [DataMember] public Station Receiver { get; set; }
        [DataMember] public MessageType Type { get; set; }
        [DataMember] public StationStatus StationStatus { get; set; }
        [DataMember] public string Text { get; set; }
        [DataMember] public string SerializedData { get; set; }

        public void SetData<T>(T data)
        {
            SerializedData = data.JsonSerialize();
        }

        public T GetData<T>()
        {
            // A null or empty payload gives default(T): null for classes, 0 for numbers. Otherwise
            // T must match the type that SetData stored.
            return string.IsNullOrEmpty(SerializedData) ? default(T) : Serializer.JsonDeserialize<T>(SerializedData);
        }

        public static Envelope ServiceStopped()
        {
            // A ready-made reply, written as if the service had told the UI its status is Stopped.
            return new Envelope { Sender = Station.Service, Receiver = Station.UI, Type = MessageType.RequestStationStatus, StationStatus = StationStatus.Stopped };
        }
    }
}
