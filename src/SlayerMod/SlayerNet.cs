/*
 * Sends impact effects, sounds and dust trails from the server to clients as two raw network
 * messages. Hook must run first so that each client registers both handlers when it starts.
 * Broadcast and Dust do nothing off the server; otherwise they write a message and hand it to
 * Send, which sends it to each ready connection. On a client, Receive plays the effect and sound
 * at the sent point, and the dust message starts a FlightDust trail on the sent object.
 */
using UnityEngine;
using RoR2;
using RoR2.Networking;
using SimpleJSON;
using UnityEngine.Networking;

namespace SlayerMod
{
    // Sends impact effects, sounds and dust trails from the server to every client.
    public static class SlayerNet
    {
        /// <summary>
        /// Each id ties a writer here to its handler in Hook, so the two must change together.
        /// </summary>
        private const short MessageId = 21347;
        private const short DustMessageId = 21348;

        public static void Hook()
        {
            // Handlers are added as each client starts, so a client started before Hook runs gets
            // none.
            NetworkManagerSystem.onStartClientGlobal += client =>
            {
                client.RegisterHandler(MessageId, Receive);
                client.RegisterHandler(DustMessageId, message => FlightDust.Begin(message.reader.ReadGameObject()));
            };
        }

        public static void Dust(GameObject victim)
        {
            if (!NetworkServer.active) return;

            NetworkWriter writer = new NetworkWriter();
            writer.StartMessage(DustMessageId);
            writer.Write(victim);
            writer.FinishMessage();
            Send(writer);
        }

        public static void Broadcast(string effect, string sound, Vector3 position, Vector3 normal, float scale,
                                     float volume = 0.5f, float crack = 0f)
        {
            // Only the server sends; on a client this returns at once.
            if (!NetworkServer.active) return;

            NetworkWriter writer = new NetworkWriter();
            writer.StartMessage(MessageId);
            writer.Write(effect);
            writer.Write(sound);
            writer.Write(position);
            writer.Write(normal);
            writer.Write(scale);
            writer.Write(volume);
            // A crack of zero, the default, tells Receive to skip the ground crack.
            writer.Write(crack);
            writer.FinishMessage();
            Send(writer);
        }

        private static void Send(NetworkWriter writer)
        {
            foreach (NetworkConnection connection in NetworkServer.connections)
            {
                // Null or not-yet-ready connections are skipped and miss this message.
                if (connection != null && connection.isReady) connection.SendWriter(writer, 0);
            }
        }

        private static void Receive(NetworkMessage message)
        {
            // The fields must be read in the order Broadcast wrote them: two strings, two vectors,
            // then three floats.
            string effect = message.reader.ReadString();
            string sound = message.reader.ReadString();
            Vector3 position = message.reader.ReadVector3();
            Vector3 normal = message.reader.ReadVector3();
            float scale = message.reader.ReadSingle();
            float volume = message.reader.ReadSingle();
            float crack = message.reader.ReadSingle();

            // The effect is turned to face along the surface normal.
            SlayerVfx.Play(effect, position, Quaternion.LookRotation(normal), scale, null);
            SlayerAudio.Play(sound, position, volume);
            if (crack > 0f) SlayerVfx.PlayGroundCrack(position, normal, crack);
        }
    }
}
