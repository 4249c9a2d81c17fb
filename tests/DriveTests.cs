using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace LANKeeperMini.Tests
{
    public class DriveTests
    {
        [Fact]
        public void ForcedCheckRemountsLiveDrivesAndMarksUnreachableOnes()
        {
            Lan.Reset(new MiniConfig
            {
                Drives =
                {
                    new DriveItem { Id = "z1", Letter = "Z:", UncPath = Lan.Docs },
                    new DriveItem { Id = "y1", Letter = "Y:", UncPath = @"\\10.77.0.3\gone" }
                }
            });
            MiniForm form = Lan.Start();
            int before = int.Parse(Lan.Row(form, "Z:").SubItems[4].Text);
            Lan.Check(form);

            ListViewItem live = Lan.Row(form, "Z:");
            Assert.Equal("● В сети", live.Text);
            Assert.EndsWith(" мс", live.SubItems[3].Text);
            Assert.Equal((before + 1).ToString(), live.SubItems[4].Text);
            Assert.Equal("● Нет связи", Lan.Row(form, "Y:").Text);
            Assert.Matches(new Regex(@"^● ЛВС в норме • Шлюз 10\.77\.0\.1 \(\d+ мс\) • Диски: 1/2$"), Lan.Status(form).Text);
            Lan.Close(form);
        }

        [Fact]
        public void UncOnlyDriveComesUp()
        {
            Lan.Reset(new MiniConfig { Drives = { new DriveItem { Id = "u1", Letter = "", UncPath = Lan.Docs } } });
            MiniForm form = Lan.Start();
            Assert.Equal("● В сети", Lan.Row(form, "UNC").Text);
            Lan.Close(form);
        }

        [Fact]
        public void StoredCredentialsMountAndAWrongPasswordIsAnError()
        {
            Lan.Reset(new MiniConfig
            {
                Drives =
                {
                    new DriveItem { Id = "good", Letter = "Z:", UncPath = Lan.Docs, Username = "user", HasCred = true },
                    new DriveItem { Id = "bad", Letter = "Y:", UncPath = Lan.Docs, Username = "user", HasCred = true }
                }
            });
            File.WriteAllText(Path.Combine(Lan.State, "shares", "10.77.0.1", "docs.login"), "user:secret");
            NativeWin32.SaveCredential("good", "user", "secret");
            NativeWin32.SaveCredential("bad", "user", "wrong");
            MiniForm form = Lan.Start();
            Assert.Equal("● В сети", Lan.Row(form, "Z:").Text);
            Assert.Equal("● Ошибка", Lan.Row(form, "Y:").Text);
            Lan.Close(form);
        }

        [Fact]
        public void AddDialogSavesTheDriveAndItsCredentialOrWarnsOfABadPath()
        {
            Lan.Reset(null);
            MiniForm form = Lan.Start();
            Lan.WithDialogs(() => Lan.Button(form, "＋ Добавить").PerformClick(), Tuple.Create<string, Action<Form>>("Добавить сетевой диск", dialog =>
            {
                TextBox[] boxes = Lan.All<TextBox>(dialog).ToArray();
                boxes[0].Text = Lan.Docs;
                boxes[1].Text = "user";
                boxes[2].Text = "secret";
                Lan.Find<ComboBox>(dialog).SelectedItem = "X:";
                Lan.Button(dialog, "Подключить и защитить").PerformClick();
            }));
            DriveItem added = Lan.Saved().Drives.Single();
            Assert.Equal("X:", added.Letter);
            Assert.Equal(Lan.Docs, added.UncPath);
            Assert.True(added.HasCred);
            Assert.Equal(Tuple.Create("user", "secret"), NativeWin32.LoadCredential(added.Id));
            Lan.PumpUntil(() => Lan.Row(form, "X:").Text == "● В сети");

            Lan.WithDialogs(() => Lan.Button(form, "＋ Добавить").PerformClick(),
                Tuple.Create<string, Action<Form>>("Добавить сетевой диск", dialog =>
                {
                    Lan.All<TextBox>(dialog).First().Text = "share";
                    Lan.Button(dialog, "Подключить и защитить").PerformClick();
                }),
                Tuple.Create<string, Action<Form>>("Ошибка", box => box.Close()));
            Assert.Single(Lan.Saved().Drives);
            Lan.Close(form);
        }

        [Fact]
        public void ImportAddsEachMappedDriveOnce()
        {
            Lan.Reset(new MiniConfig { Drives = { new DriveItem { Id = "x1", Letter = "X:", UncPath = @"\\10.77.0.1\other" } } });
            MiniForm form = Lan.Start();
            Assert.True(NativeWin32.MountDrive(Lan.Docs, "Y:", "", "").Item1);
            Button import = Lan.Button(form, "⬇ Импорт");
            import.PerformClick();
            Assert.Contains("Импортировано дисков Windows под защиту Keep-Alive: 1", Lan.Log(form));
            import.PerformClick();
            Assert.Contains("Новых сетевых дисков Windows для импорта не найдено.", Lan.Log(form));
            Assert.Equal(new[] { "X:", "Y:" }, Lan.Saved().Drives.Select(d => d.Letter));
            Assert.Equal(Lan.Docs, Lan.Saved().Drives[1].UncPath);
            Lan.Close(form);
        }

        [Fact]
        public void RemoveDeletesTheSelectedDriveAndItsCredential()
        {
            Lan.Reset(new MiniConfig { Drives = { new DriveItem { Id = "z1", Letter = "Z:", UncPath = Lan.Docs, Username = "user", HasCred = true } } });
            NativeWin32.SaveCredential("z1", "user", "secret");
            MiniForm form = Lan.Start();
            Lan.Row(form, "Z:").Selected = true;
            Lan.Button(form, "Удалить").PerformClick();
            Assert.Empty(Lan.Saved().Drives);
            Assert.Null(NativeWin32.LoadCredential("z1"));
            Lan.Close(form);
        }
    }
}
