/*
 * Checks the startup error report built from a nested exception and its log file. It also checks a
 * lazily built optional feature that reports one failure and rebuilds only after Retry.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Elreza.ShopPC.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void StartupFailureIsReportedWithItsRootCauseAndLogged()
        {
            IOException cause = new IOException(new string('x', 600));
            Exception wrapped = new TargetInvocationException(new TypeInitializationException("Elreza.ShopPC.Program", cause));
            Assert.Same(cause, BootDiagnostics.Root(wrapped));
            Assert.Equal("오류 정보를 확인할 수 없습니다.", BootDiagnostics.Root(null).Message);
            // The code joins the given prefix with the root IOException's HResult, not with those
            // of the wrappers.
            Assert.Equal("SHOP/0x80131620", BootDiagnostics.Code("SHOP", wrapped));
            // The 600-character cause message is cut to its first 500 characters.
            Assert.EndsWith("오류 코드: SHOP/0x80131620\n원인: IOException · " + new string('x', 500), BootDiagnostics.Summary("SHOP", wrapped));

            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string log = BootDiagnostics.WriteTo(folder, "SHOP", wrapped);
            Assert.Equal(Path.Combine(folder, "startup-error.log"), log);
            Assert.Contains(" SHOP/0x80131620\n" + wrapped, File.ReadAllText(log));
            // Given an existing file as the folder, WriteTo gives null instead of throwing.
            Assert.Null(BootDiagnostics.WriteTo(log, "SHOP", wrapped));
        }

        [Fact]
        public void OptionalFeatureReportsAFailureOnceAndRetriesOnRequest()
        {
            int built = 0, reported = 0;
            MemoryStream made = null;
            // The factory fails only on its first call, and the reporter itself throws, which Get
            // must absorb.
            OptionalDesktopFeature<MemoryStream> feature = new OptionalDesktopFeature<MemoryStream>(
                delegate { if (++built == 1) throw new IOException("no icon"); return made = new MemoryStream(); },
                delegate (Exception error) { reported++; throw new InvalidOperationException(); });
            Assert.Null(feature.Get());
            // The second Get neither rebuilds nor reports again while the error stands.
            Assert.Null(feature.Get());
            Assert.Equal(1, built);
            Assert.Equal(1, reported);
            Assert.Equal("no icon", feature.LastError.Message);
            feature.Retry();
            MemoryStream current = feature.Get();
            Assert.NotNull(current);
            Assert.Same(made, current);
            Assert.Null(feature.LastError);
            feature.Dispose();
            Assert.False(made.CanRead);
            // After Dispose, Retry no longer leads to a rebuild: Get gives null and the factory
            // count stays at 2.
            feature.Retry();
            Assert.Null(feature.Get());
            Assert.Equal(2, built);
        }
    }
}
