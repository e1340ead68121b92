/*
 * Unit tests for Crypto, HistoryStore and Json without the UI. They cover encryption round trips
 * and rejections, digest format, per-room history files, and JSON parse and write fidelity.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace GarriRo.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Crypto_RoundTripsAndRefusesWrongPassphraseOrDamage()
        {
            string blob = Crypto.Encrypt("pass-one", "laptop", 123, "你好\nworld");
            var item = Crypto.Decrypt("pass-one", blob, 7, 456);
            Assert.Equal(new object[] { 7L, 456L, "laptop", "你好\nworld", Crypto.Sha1Hex("你好\nworld") }, new object[] { item.Id, item.Ts, item.Dev, item.Text, item.Hash });
            // Equal inputs give different blobs because each call draws a new IV.
            Assert.NotEqual(blob, Crypto.Encrypt("pass-one", "laptop", 123, "你好\nworld"));

            Assert.Null(Crypto.Decrypt("pass-two", blob, 7, 456));
            var raw = Convert.FromBase64String(blob);
            // Byte 20 lies in the ciphertext, after the 16-byte IV, so the tag check fails.
            raw[20] ^= 1;
            Assert.Null(Crypto.Decrypt("pass-one", Convert.ToBase64String(raw), 7, 456));
            Assert.Null(Crypto.Decrypt("pass-one", "not base64!", 7, 456));
            // 40 base64 characters decode to 30 bytes, under the 64-byte minimum.
            Assert.Null(Crypto.Decrypt("pass-one", blob.Substring(0, 40), 7, 456));
        }

        [Fact]
        public void Crypto_RoomIdAndSha1()
        {
            Assert.NotEqual(Crypto.RoomId("pass-one"), Crypto.RoomId("pass-two"));
            Assert.Equal(Crypto.RoomId("pass-one"), Crypto.RoomId("pass-one"));
            // The expected digests fix the format: lowercase hex without dashes, 64 characters for
            // RoomId and 40 for Sha1Hex.
            Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", Crypto.RoomId(""));
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Crypto.Sha1Hex("abc"));
        }

        [Fact]
        public void HistoryStore_KeepsRoomsApartAndRefusesHeldId()
        {
            // Emptying the config folder first keeps room files from earlier tests out of this
            // one.
            App.Reset("ws://127.0.0.1:1/ws", "");
            HistoryStore.Load("room-a");
            Assert.True(HistoryStore.Add(new ClipItem { Id = 1, Ts = 10, Dev = "d", Text = "one", Hash = "h1" }));
            Assert.True(HistoryStore.Add(new ClipItem { Id = 3, Ts = 30, Dev = "d", Text = "three", Hash = "h3" }));
            Assert.False(HistoryStore.Add(new ClipItem { Id = 3, Text = "again" }));
            HistoryStore.Load("room-b");
            Assert.Empty(HistoryStore.Items());
            Assert.Equal(0, HistoryStore.LastId());
            HistoryStore.Add(new ClipItem { Id = 2, Text = "b" });
            HistoryStore.Load("room-a");
            var items = HistoryStore.Items();
            // Reloading room-a reads its file back, and Items puts Id 3 before Id 1.
            Assert.Equal(new[] { "three", "one" }, items.ConvertAll(x => x.Text));
            Assert.Equal(30, items[0].Ts);
            Assert.Equal(3, HistoryStore.LastId());
            // ResetFor overwrites room-b's file, so the Load after it no longer finds the item
            // with Id 2.
            HistoryStore.ResetFor("room-b");
            Assert.Empty(HistoryStore.Items());
            HistoryStore.Load("room-b");
            Assert.Empty(HistoryStore.Items());
        }

        [Fact]
        public void Json_ReadsNestedAndWritesWhatItReads()
        {
            string text = "{\"type\":\"welcome\",\"hist\":[{\"id\":12,\"blob\":\"a\\\"b\\\\c\\n\\u00e9\"}],\"online\":[\"pc\",null,true,false,-5,1.5],\"o\":{}}";
            var m = (Dictionary<string, object>)Json.Parse(text);
            var hist = (List<object>)m["hist"];
            var h = (Dictionary<string, object>)hist[0];
            Assert.Equal(12L, h["id"]);
            Assert.Equal("a\"b\\c\né", Json.Str(h["blob"]));
            Assert.Equal(new object[] { "pc", null, true, false, -5L, 1.5 }, ((List<object>)m["online"]).ToArray());
            // Num of a string gives 0.
            Assert.Equal(0, Json.Num(m["type"]));
            Assert.Equal(text.Replace("\\u00e9", "é"), Json.Write(m));
            Assert.Throws<FormatException>(() => Json.Parse("{\"a\":1} x"));
            Assert.Throws<FormatException>(() => Json.Parse("[1 2]"));
        }
    }
}
