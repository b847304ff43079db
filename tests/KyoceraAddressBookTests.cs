using System;
using Xunit;

namespace PrinterSetup.Tests {
    public class KyoceraAddressBookTests {
        /// <summary>
        /// Matching ignores case and needs M6630 as a whole token, so M66300 fails; null gives
        /// false rather than throwing.
        /// </summary>
        [Theory]
        [InlineData("ECOSYS M6630cidn",true)][InlineData("ecosys m6630",true)][InlineData("M6630CIDN",true)]
        [InlineData("ECOSYS M66300",false)][InlineData("ECOSYS M5526cdn",false)][InlineData(null,false)]
        public void IsSupportedMatchesM6630AsAWord(string model,bool expected) { Assert.Equal(expected,KyoceraAddressBook.IsSupported(model)); }

        /// <summary>
        /// Each Hangul syllable becomes a capitalized word, ASCII letters, digits and _-. are kept,
        /// other characters act as separators, and null gives an empty string; the last case stops
        /// at Ka, exactly 32 characters.
        /// </summary>
        [Theory]
        [InlineData("홍길동","Hong Gil Dong")][InlineData("한국 OK_1-a.b","Han Guk OK_1-a.b")][InlineData("김/lee@park","Gim lee park")][InlineData(null,"")]
        [InlineData("가나다라마바사아자차카타파하","Ga Na Da Ra Ma Ba Sa A Ja Cha Ka")]
        public void EnglishNameSpellsSyllablesKeepsAsciiAndCutsAt32(string name,string expected) { Assert.Equal(expected,KyoceraAddressBook.EnglishName(name)); }

        /// <summary>
        /// Slots follow Validate's parameter order: printer IP, name, English name, PC host, share,
        /// user, password.
        /// </summary>
        private static readonly string[] Good={"192.168.0.10","홍길동","Hong Gil Dong","pc01","scans$","scan","secret1"};
        [Fact]
        public void ValidateAcceptsGoodInput() { KyoceraAddressBook.Validate(Good[0],Good[1],Good[2],Good[3],Good[4],Good[5],Good[6]); }

        /// <summary>
        /// Share, user and password rules share one message prefix, so these cases only show that
        /// each value is refused, not which rule refused it.
        /// </summary>
        [Theory]
        [InlineData(0,"10.1","복합기 IPv4")][InlineData(0,"::1","복합기 IPv4")][InlineData(0,"300.1.1.1","복합기 IPv4")]
        [InlineData(1," ","주소록 이름")][InlineData(1,"123456789012345678901234567890123","주소록 이름")][InlineData(1,"a\tb","주소록 이름")]
        [InlineData(2,"홍길동","이름(영문)")][InlineData(2,"123456789012345678901234567890123","이름(영문)")]
        [InlineData(3,"pc 01","받을 PC")][InlineData(4,"scans/x","교세라는 공유")][InlineData(5,"admin","교세라는 공유")][InlineData(6,"abc","교세라는 공유")][InlineData(6,"secret\n1","교세라는 공유")]
        public void ValidateRefusesEachRuleWithItsMessage(int index,string bad,string message) {
            // Cloning keeps the shared Good array unchanged for the other cases.
            var a=(string[])Good.Clone(); a[index]=bad;
            Assert.StartsWith(message,Assert.Throws<ArgumentException>(()=>KyoceraAddressBook.Validate(a[0],a[1],a[2],a[3],a[4],a[5],a[6])).Message);
        }

        /// <summary>
        /// Page 2 showing entries 11 to 20 of 25 with 10 names passes, and an empty book (page 1,
        /// all zeros) passes; a null name, page 0 or 101, or total 1001 fails as format, while a
        /// count not matching First..Last or Last beyond Total fails as partial.
        /// </summary>
        [Theory]
        [InlineData(2,11,20,25,10,false,null)][InlineData(1,0,0,0,0,false,null)]
        [InlineData(1,1,3,3,3,true,"주소장 목록 형식")][InlineData(0,1,3,3,3,false,"주소장 목록 형식")][InlineData(101,1,3,3,3,false,"주소장 목록 형식")][InlineData(1,1,3,1001,3,false,"주소장 목록 형식")]
        [InlineData(1,1,10,25,9,false,"주소장 목록 일부")][InlineData(1,0,2,25,3,false,"주소장 목록 일부")][InlineData(3,21,26,25,6,false,"주소장 목록 일부")]
        public void ValidatePageRefusesAnInconsistentPage(int page,int first,int last,int total,int count,bool nullName,string message) {
            var names=new System.Collections.Generic.List<string>(); for(int i=0;i<count;i++)names.Add(nullName&&i==0?null:"n"+i);
            var p=new KyoceraAddressBook.AddressPage{Page=page,First=first,Last=last,Total=total,Names=names};
            if(message==null)KyoceraAddressBook.ValidatePage(p); else Assert.StartsWith(message,Assert.Throws<InvalidOperationException>(()=>KyoceraAddressBook.ValidatePage(p)).Message);
        }

        [Fact]
        public void RegisterSmbSavesANewNameThenRefusesItOnTheSecondPage() {
            // The printer and Edge are the stand-ins in stubs/: 15 entries, so the new one, 16, stands on page 2.
            string root=AppDomain.CurrentDomain.BaseDirectory; while(!System.IO.File.Exists(System.IO.Path.Combine(root,"stubs","printer.py")))root=System.IO.Path.GetDirectoryName(root.TrimEnd('/'));
            // Set before RegisterSmb runs, so anything it starts inherits this data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME",System.IO.Path.Combine(root,"stubs"));
            // The script's arguments are the address to listen on and the number of existing
            // entries.
            using(var printer=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3","\""+System.IO.Path.Combine(root,"stubs","printer.py")+"\" 127.0.0.3 15"){UseShellExecute=false})) {
                try {
                    // Polls port 80 up to 50 times, 100 ms apart, about five seconds, and proceeds
                    // even if it never answers.
                    for(int i=0;i<50;i++){try{using(new System.Net.Sockets.TcpClient("127.0.0.3",80))break;}catch(System.Net.Sockets.SocketException){System.Threading.Thread.Sleep(100);}}
                    var log=new System.Collections.Generic.List<string>();
                    Assert.Equal("ECOSYS M6630cidn",KyoceraAddressBook.RegisterSmb("127.0.0.3","홍길동",KyoceraAddressBook.EnglishName("홍길동"),"pc01","scans","scan","secret1",log.Add));
                    // Exactly three progress lines: connection, the new slot 16, then the save.
                    Assert.Equal(3,log.Count); Assert.StartsWith("교세라 본체 주소장 접속",log[0]); Assert.StartsWith("교세라 신규 주소 16:",log[1]); Assert.StartsWith("교세라 주소 16 저장",log[2]);
                    // Only the address-book name repeats here, since the English name differs.
                    Assert.StartsWith("같은 주소록 이름이 이미 있어요",Assert.Throws<InvalidOperationException>(()=>KyoceraAddressBook.RegisterSmb("127.0.0.3","홍길동","Hong","pc01","scans","scan","secret1",log.Add)).Message);
                } finally { printer.Kill(); }
            }
        }
    }
}
