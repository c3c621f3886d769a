using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;

namespace Quarivio.Core
{
    /// <summary>
    /// Enforces a local malware DNS block list by atomically managing a tightly scoped
    /// set of sinkhole lines in the Windows hosts file.
    /// </summary>
    public class DnsSinkhole
    {
        /// <summary>
        /// Appended to every line this class writes. IsManagedLine removes any line whose trimmed
        /// end matches this text exactly, so each rewrite first discards all earlier sinkhole lines
        /// and the output never accumulates duplicates. Changing the text would leave lines written
        /// under the old marker in the file, because they would no longer be recognised as managed.
        /// </summary>
        private const string SinkholeMarker = "# QUARIVIO_SINKHOLE";
        /// <summary>
        /// Size cap of 4 * 1024 * 1024 = 4,194,304 bytes, applied three times in
        /// TryRewriteManagedLines: to the on-disk length before reading, to the UTF-8 byte count of
        /// the decoded text, and to the UTF-8 byte count of the rewritten text before anything is
        /// written. A file of 4,194,305 bytes is refused outright and left unchanged.
        /// </summary>
        private const int MaximumHostsFileBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Absolute, normalised path fixed at construction. Every read, path check, temporary file
        /// and backup in TryRewriteManagedLines is derived from it, and the temporary and backup
        /// files go in its parent directory.
        /// </summary>
        private readonly string _hostsFilePath;

        /// <summary>
        /// Targets the hosts file under the Windows folder reported by the runtime, for example
        /// C:\Windows\System32\drivers\etc\hosts when Windows lives in C:\Windows, and passes it
        /// through the validating constructor below.
        /// </summary>
        public DnsSinkhole()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "drivers", "etc", "hosts"))
        {
        }

        /// <summary>
        /// Accepts any rooted path. A relative path such as hosts or etc\hosts throws
        /// ArgumentException here rather than being resolved against the current directory later.
        /// </summary>
        internal DnsSinkhole(string hostsFilePath)
        {
            // Null, empty and whitespace-only strings are rejected along with unrooted paths. The
            // file itself is not checked here, so a missing or irregular file only shows up later
            // as a failed write.
            if (string.IsNullOrWhiteSpace(hostsFilePath) || !Path.IsPathRooted(hostsFilePath))
            {
                throw new ArgumentException("A rooted hosts-file path is required.", nameof(hostsFilePath));
            }

            // GetFullPath collapses segments such as .. and ., so C:\etc\..\hosts is stored as
            // C:\hosts. The parent directory used for the temporary and backup files is taken from
            // this normalised form.
            _hostsFilePath = Path.GetFullPath(hostsFilePath);
        }

        /// <summary>
        /// Default block list, compared with OrdinalIgnoreCase, so names that differ only in letter
        /// case count as one entry and Remove finds an entry whatever its case. Entries here are
        /// not passed through TryNormalizeDomain when the object is built. Each write normalises
        /// every entry instead, and a single entry that fails normalisation makes the whole write
        /// throw InvalidDataException and fail. The set is read and changed only while _lock is
        /// held.
        /// </summary>
        private readonly HashSet<string> _blockedDomains = new(StringComparer.OrdinalIgnoreCase)
        {
            "malware-c2.com", "botnet-control.net", "command-server.xyz",
            "darknet-relay.com", "c2-gateway.net", "rat-controller.com",
            "backdoor-c2.net", "trojan-callback.com", "beacon-server.xyz",
            "implant-c2.net", "cobalt-strike.com", "meterpreter-c2.net",
            "empire-server.xyz", "payload-delivery.com", "dropper-host.net",
            "exploit-kit.com", "drive-by-download.net", "malvertising.xyz",
            "ransomware-payment.com", "crypto-locker.net", "wannacry-decrypt.com",
            "ryuk-payment.net", "lockbit-decrypt.xyz", "conti-leak.com",
            "revil-payment.net", "phishing-login.com", "secure-banking-login.net",
            "paypa1-verify.com", "amaz0n-account.net", "micr0soft-support.com",
            "apple-id-verify.xyz", "netflix-billing.net", "facebook-security.xyz",
            "instagram-verify.net", "google-security-alert.com", "linkedin-verify.net",
            "twitter-security.xyz", "dropbox-share.net", "onedrive-share.xyz",
            "icloud-verify.net", "chase-secure-login.com", "wellsfarg0-online.com",
            "bankofamerica-login.net", "citi-secure.xyz", "usps-delivery.net",
            "fedex-tracking.xyz", "dhl-parcel.net", "ups-delivery.xyz",
            "irs-refund.net", "covid-relief-payment.com", "coinhive.com",
            "coin-hive.com", "jsecoin.com", "crypto-loot.com", "cryptoloot.pro",
            "coin-have.com", "ppoi.org", "cryptonight.wasm", "minero.cc",
            "coinhive-proxy.com", "coinlab.biz", "monerominer.rocks", "webminepool.com",
            "minr.pw", "gridcash.net", "2giga.link", "wpmonero.com", "webmine.cz",
            "coinblind.com", "coinnebula.com", "coinerra.com", "reasedoper.pw",
            "mataharirama.xyz", "listat.biz", "lmodr.biz", "minecrunch.co",
            "minemytraffic.com", "crypto-pool.fr", "cloudcoins.co", "authedmine.com",
            "ad-miner.com", "mining.2x2.su", "doubleclick1.xyz", "aggressive-ads.net",
            "popup-generator.com", "clickbait-ads.xyz", "adware-network.com",
            "malvertising-cdn.net", "tracking-pixel.xyz", "adfraud-network.com",
            "click-tracker.net", "impression-farm.xyz", "spy-tracker.com",
            "user-monitor.net", "browser-spy.xyz", "keylogger-server.com",
            "data-harvest.net", "info-stealer.xyz", "credential-grab.com",
            "password-harvest.net", "token-stealer.xyz", "cookie-grab.com",
            "session-hijack.net", "identity-theft.xyz", "darkside-payment.com",
            "hades-locker.net", "cerber-decrypt.xyz", "locky-payment.com",
            "petya-decrypt.net", "maze-leak.xyz", "sodinokibi-payment.com",
            "netwalker-payment.net", "avaddon-payment.xyz", "babuk-decrypt.com",
            "blackmatter-leak.net", "alphv-payment.xyz", "cl0p-leak.com",
            "medusa-decrypt.net", "royal-ransom.xyz", "play-ransom.com",
            "blackbasta-leak.net", "vice-society.xyz", "lazarus-c2.com",
            "apt28-server.net", "apt29-relay.xyz", "turla-c2.com",
            "equation-group.net", "sandworm-c2.xyz", "fancy-bear.com",
            "cozy-bear.net", "helix-kitten.xyz", "charming-kitten.com",
            "stone-panda.net", "mustang-panda.xyz", "kimsuky-c2.com",
            "winnti-c2.net", "oceanlotus-c2.xyz", "darkhotel-c2.com",
            "ta505-server.net", "fin7-server.xyz", "evil-corp.com",
            "wickr-phish.net", "telegram-verify.xyz", "whatsapp-verify.com",
            "signal-verify.net", "discord-nitro-free.xyz", "steam-gift.com",
            "roblox-free.net", "fortnite-vbucks.xyz", "minecraft-free.com",
            "free-robux.net", "psn-card-free.xyz", "xbox-gift-free.com",
            "amazon-gc-free.net", "itunes-gc-free.xyz", "survey-reward.com",
            "prize-winner.net", "lottery-winner.xyz", "claim-your-prize.com",
            "congratulations-winner.net", "free-iphone.xyz", "free-macbook.com",
            "win-ps5.net", "win-tesla.xyz", "gift-card-generator.com",
            "hack-instagram.net", "hack-facebook.xyz", "hack-snapchat.com",
            "hack-whatsapp.net", "spy-phone.xyz", "phone-tracker.com",
            "location-spy.net", "hidden-camera.xyz", "malware-bazaar-host.com",
            "zero-day-exploit.net", "buffer-overflow.xyz", "shellcode-host.com",
            "rootkit-download.net", "bootkit-server.xyz", "fileless-malware.com",
            "polymorphic-virus.net", "worm-propagate.xyz", "botnet-join.com",
            "ddos-for-hire.net", "booter-service.xyz", "stresser-service.com",
            "rat-builder.net", "crypter-service.xyz", "fud-crypter.com",
            "binder-service.net", "packer-service.xyz",
            "a.wubangtu.info", "a1.suibian2010.info", "ab.4pu.com", "abc.wikaba.com",
            "abcd100621.3322.org", "abcd120719.6600.org", "abcd120807.3322.org", "acc.emailfound.info",
            "acc.lehigtapp.com", "acsocietyy.com", "ad.getfond.info", "ad.webbooting.com",
            "additional.sexidude.com", "adobe-us-updatefiles.digital", "af.zyns.com", "afc.https443.org",
            "afci-newsoft.fr", "aimsecurity.net", "akamaicontainer.com", "akamaitechcloudservices.com",
            "ako.ddns.us", "algorithm.ddnsgeek.com", "ali.blankchair.com", "alifemap.com",
            "amos.2288.org", "amxil.opmuert.org", "androidmusicapp.onmypc.us", "angeldonationblog.com",
            "announcements.toythieves.com", "anvprn.com", "anycal1.com", "anydeskupdate.com",
            "anydeskupdates.com", "aotuo.9966.org", "apec.qtsofta.com", "api.microsofed.com",
            "api.officeonlinetool.com", "apollo-crypto.org.shilaerc20.com", "app.centralgoogle.com", "app.lehigtapp.com",
            "app.tstartel.org", "appeal.ml", "apple.cmdnetview.com", "apple.defensewar.org",
            "apple.ikwb.com", "appledownload.ourhobby.com", "appleimages.itemdb.com", "appleimages.longmusic.com",
            "applelib120102.9966.org", "applemirror.organiccrap.com", "applemirror.squirly.info", "applemusic.isasecret.com",
            "applemusic.itemdb.com", "applemusic.wikaba.com", "applemusic.xxuz.com", "applemusic.zzux.com",
            "apples.sytes.net", "appleupdate.itemdb.com", "appupdate.ibmlotus.net", "area.wthelpdesk.com",
            "army.xxuz.com", "art.p6p6.net", "asd.s7610rir.pw", "asfzx.x24hr.com",
            "asq.d6shiiwz.pw", "asq.r77vh0.pw", "asq.swhw71un.pw", "auth.newtrendmicro.com",
            "av.ddns.us", "availab.wikaba.com", "availability.justdied.com", "azecofarm.az",
            "azuredeploystore.com", "azureonlinecloud.com", "azureonlinestorage.com", "b.support.outlook-microsoft.net",
            "ba.my03.com", "baby.macforlinux.net", "baby.myie12.com", "baby.usmirocomney.net",
            "babyprintf.2288.org", "back.jungleheart.com", "back.mofa.dynamic-dns.net", "bak.have8000.com",
            "bak.ignorelist.com", "bak.un.dnsrd.com", "balance1.wikaba.com", "balk.n7go.com",
            "banana.cmdnetview.com", "barrybaker.3322.org", "barrybaker.6600.org", "bbs.jungleheart.com",
            "be.mrslove.com", "be.yourtrap.com", "belowto.com", "bethel.webhop.net",
            "bexm.cleansite.biz", "bezu.itemdb.com", "bikessport.com", "bitping.com",
            "bj6po.a1free9bird.com", "bk56.twilightparadox.com", "blaaaaaaaaaaaa.windowsupdate.3-a.net", "blitzmediaplayer02.blitzmediaplayer.com",
            "blog.defensewar.org", "bluecoat.isasecret.com", "book.flnet.org", "brand.fartit.com",
            "bridgeluxlightmadness.com", "bulletproof.squirly.info", "businesssalaries.com", "ca.minexmr.com",
            "cao.p6p6.net", "cata.qtsofta.com", "catholicmmb.com", "cbdnewsandreviews.net",
            "cc.dynamicdns.co.uk", "ccfchrist.com", "ccupdatedata.authorizeddns.net", "cd.usyahooapis.com",
            "cdaets-my.sharepoint.com", "cdn-chrome.com", "cdn.incloud-go.com", "cdn.sanecat.com",
            "cdn.theyardservice.com", "cdnappservice.firebaseio.com", "cdnverify.net", "celebsinformation.com",
            "center.shenajou.com", "centralgoogle.com", "cgei493860.r3u8.com", "chibashiri.com",
            "childrenstow.com", "cht.blankchair.com", "cia.ezua.com", "cia.toh.info",
            "ciaoci.chickenkiller.com", "cityloss.com", "civilwar123.authorizeddns.org", "civilwar520.onmypc.org",
            "ckusshani.com", "cloud-kingl.com", "cloud-maste.com", "cloudns.8800.org",
            "club.personanddog.info", "cms.sindeali.com", "cn.mcafee-service.us.com", "cnnews.mylflv.com",
            "cnnews.mylftv.com", "codevexillium.org", "collector.centralgoogle.com", "commissioner.shenajou.com",
            "commons.onedumb.com", "companieshousesearch.com", "contactus.myddns.com", "contactus.onmypc.us",
            "content.centralgoogle.com", "content.newtrendmicro.com", "content.pcmsar.net", "contents.newtrendmicro.com",
            "contract.4mydomain.com", "contractus.qpoe.com", "contractus.zzux.com", "coreck.suayay.com",
            "cpu.4pu.com", "cross-checking.com", "cs.lflink.com", "ctdl.windowsupdate.itsaol.com",
            "ctdl.windowsupdate.nsatcdns.com", "ctldl.appledownload.ourhobby.com", "ctldl.applemusic.itemdb.com", "ctldl.itunesmusic.jkub.com",
            "ctldl.microsoftmusic.onedumb.com", "ctldl.microsoftupdate.qhigh.com", "ctldl.windowsupdate.authorizeddns.org", "ctldl.windowsupdate.authorizeddns.us",
            "ctldl.windowsupdate.dnset.com", "ctldl.windowsupdate.esmtp.biz", "ctldl.windowsupdate.ezua.com", "ctldl.windowsupdate.fartit.com",
            "ctldl.windowsupdate.gettrials.com", "ctldl.windowsupdate.itsaol.com", "ctldl.windowsupdate.lflinkup.com", "ctldl.windowsupdate.mrface.com",
            "ctldl.windowsupdate.nsatcdns.com", "ctldl.windowsupdate.organiccrap.com", "ctldl.windowsupdate.x24hr.com", "curvefinances.com",
            "cvnx.zyns.com", "daddy.gostudyantivirus.com", "dailydews.com", "dataplane.theyardservice.com",
            "dcc.jimingroup.com", "dd.ddns.us", "de.minexmr.com", "de.onmypc.info",
            "dear.loveddos.com", "dec.seyesb.acmetoy.com", "dedydns.ns01.us", "department.shenajou.com",
            "derbox.centralgoogle.com", "desktopweatheralerts02.desktopweatheralerts00.desktopweatheralerts.com", "details.squirly.info", "dev.kinopoisksu.com",
            "development.shenajou.com", "devilcase.acmetoy.com", "dfgwerzc.3322.org", "dick.ccfchrist.com",
            "digsby.ourhobby.com", "disruptive.https443.net", "dll.freshdns.org", "dlmix.ourdvs.com",
            "dns.snakesearch.info", "dns.undpus.com", "dnspoddwg.authorizeddns.org", "do.ddns.ms",
            "docs.microsoft-support.net", "document.methoder.com", "document.shenajou.com", "doggroomingnews.com",
            "dojustit.mooo.com", "domainnow.yourtrap.com", "download.applemusic.itemdb.com", "download.microsoftmusic.onedumb.com",
            "download.softupdate-online.top", "download.windowsupdate.authorizeddns.org", "download.windowsupdate.dedgesuite.net", "download.windowsupdate.dnset.com",
            "download.windowsupdate.itsaol.com", "download.windowsupdate.lflinkup.com", "download.windowsupdate.nsatcdns.com", "download.windowsupdate.x24hr.com",
            "downloadlink.mypicture.info", "downloads.softupdate-online.top", "dreamsture.iego.cn", "drives.methoder.com",
            "drivres-update.info", "dst.1dumb.com", "dunamistrd.com", "duosay.com",
            "dutchbros.apps.playnetwork.com", "dyncojinf.6600.org", "dynsbluecheck.7766.org", "ea.onmypc.info",
            "ea.rebatesrule.net", "earn.fm", "echange-afrique-insa.fr", "edgar.ccfchrist.com",
            "effers.com", "ehshiroshima.mylftv.com", "email.theyardservice.com", "emergencystreet.com",
            "emyta.com", "en.mcafee-service.us.com", "enpport.com", "eric-averyanov.wha.la",
            "eservake.jetos.com", "essashi.com", "eu.acmetoy.com", "eu.wha.la",
            "eu.zzux.com", "eventbrite-com-default-rtdb.firebaseio.com", "ewe.toshste.com", "eweek.2waky.com",
            "ewms.6600.org", "express.lflinkup.com", "extraordinary.dynamic-dns.net", "fabian.ccfchrist.com",
            "fastemail.dnsrd.com", "fastmail2.com", "fbi.sexxxy.biz", "fbi.zyns.com",
            "fcztqbg.zj.r3u8.com", "feasot.4pu.com", "feed.jungleheart.com", "fg.v4.download.windowsupdates.dnsrd.com",
            "fgipv6.download.windowsupdate.com.mwcname.com", "file.zzux.com", "files.architectisusa.com", "fileshare.serveftp.com",
            "film.everydayfilmlink.com", "filmlist.everydayfilmlink.com", "financialmarket.org", "findme.epac.to",
            "fire.mrface.com", "firefoxcomt.arkouowi.com", "fish.toh.info", "fiveavmersi.websegoo.net",
            "fjs.wikaba.com", "flea.poulsenv.com", "flowershop22.110mb.com", "flynews.edns.biz",
            "fo.mysecondarydns.com", "foal.wchildress.com", "follow.wha.la", "foo.shenajou.com",
            "for.ddns.mobi", "fr.minexmr.com", "fr.wikaba.com", "franck.demoones.com",
            "freeright.10dig.net", "friendlysupport.giize.com", "ftp.2014.zzux.com", "ftp.additional.sexidude.com",
            "ftp.afc.https443.org", "ftp.announcements.toythieves.com", "ftp.apple.ikwb.com", "ftp.appledownload.ourhobby.com",
            "ftp.appleimages.itemdb.com", "ftp.appleimages.longmusic.com", "ftp.appleimages.organiccrap.com", "ftp.applemirror.organiccrap.com",
            "ftp.applemirror.squirly.info", "ftp.applemusic.isasecret.com", "ftp.applemusic.itemdb.com", "ftp.applemusic.wikaba.com",
            "ftp.applemusic.xxuz.com", "ftp.applemusic.zzux.com", "ftp.appleupdate.itemdb.com", "ftp.architectisusa.com",
            "ftp.asfzx.x24hr.com", "ftp.availab.wikaba.com", "ftp.availability.justdied.com", "ftp.back.jungleheart.com",
            "ftp.balance1.wikaba.com", "ftp.be.mrslove.com", "ftp.brand.fartit.com", "ftp.bulletproof.squirly.info",
            "ftp.cia.ezua.com", "ftp.cia.toh.info", "ftp.civilwar123.authorizeddns.org", "ftp.civilwar520.onmypc.org",
            "ftp.cloudfileserverbs.dynamicdns.co.uk", "ftp.cnnews.mylftv.com", "ftp.commons.onedumb.com", "ftp.contractus.qpoe.com",
            "ftp.cvnx.zyns.com", "ftp.de.onmypc.info", "ftp.details.squirly.info", "ftp.devilcase.acmetoy.com",
            "ftp.disruptive.https443.net", "ftp.domainnow.yourtrap.com", "ftp.ea.onmypc.info", "ftp.ehshiroshima.mylftv.com",
            "ftp.eric-averyanov.wha.la", "ftp.eu.acmetoy.com", "ftp.eu.wha.la", "ftp.eu.zzux.com",
            "ftp.fbi.sexxxy.biz", "ftp.file.zzux.com", "ftp.findme.epac.to", "ftp.fire.mrface.com",
            "ftp.fjs.wikaba.com", "ftp.fr.wikaba.com", "ftp.fuck.ikwb.com", "ftp.fuckmm.dns-dns.com",
            "ftp.generat.almostmy.com", "ftp.goldtoyota.com", "ftp.goodmusic.justdied.com", "ftp.helpus.ddns.info",
            "ftp.hii.qhigh.com", "ftp.innocent-isayev.sexidude.com", "ftp.invoices.sexxxy.biz", "ftp.iphone.vizvaz.com",
            "ftp.itlans.isasecret.com", "ftp.itunesdownload.jkub.com", "ftp.itunesdownload.wikaba.com", "ftp.itunesimages.itemdb.com",
            "ftp.itunesimages.itsaol.com", "ftp.itunesimages.qpoe.com", "ftp.itunesmirror.fartit.com", "ftp.itunesmirror.itsaol.com",
            "ftp.itunesmusic.ikwb.com", "ftp.itunesmusic.jetos.com", "ftp.itunesmusic.jkub.com", "ftp.itunesmusic.zzux.com",
            "ftp.itunesupdate.itsaol.com", "ftp.itunesupdates.organiccrap.com", "ftp.japanfilmsite.ikwb.com", "ftp.jimin.mymom.info",
            "ftp.jp.serveuser.com", "ftp.key.zzux.com", "ftp.knowledge.sellclassics.com", "ftp.lan.dynssl.com",
            "ftp.latestnews.epac.to", "ftp.latestnews.organiccrap.com", "ftp.leedong.longmusic.com", "ftp.macfee.mrface.com",
            "ftp.maffc.mrface.com", "ftp.malware.dsmtp.com", "ftp.manager.jetos.com", "ftp.martin.sellclassics.com",
            "ftp.mason.vizvaz.com", "ftp.mediapath.organiccrap.com", "ftp.microsoft.got-game.org", "ftp.microsoft.mrface.com",
            "ftp.microsoftimages.organiccrap.com", "ftp.microsoftmusic.mrbasic.com", "ftp.microsoftqckmanager.pcanywhere.net", "ftp.microsoftupdate.mrbasic.com",
            "ftp.microsoftupdate.qhigh.com", "ftp.micrsoftware.dsmtp.com", "ftp.mircsoft.compress.to", "ftp.mmy.ddns.us",
            "ftp.mod.jetos.com", "ftp.mofa.dynamic-dns.net", "ftp.mofa.ns01.info", "ftp.moscowdic.trickip.org",
            "ftp.msg.ezua.com", "ftp.musicfile.ikwb.com", "ftp.musicjj.zzux.com", "ftp.mymusicbox.vizvaz.com",
            "ftp.myphpwebsite.itsaol.com", "ftp.myrestroomimage.isasecret.com", "ftp.na.americanunfinished.com", "ftp.na.onmypc.org",
            "ftp.newsdata.jkub.com", "ftp.newsroom.cleansite.info", "ftp.no.authorizeddns.org", "ftp.nsa.mefound.com",
            "ftp.nt.mynumber.org", "ftp.nttdata.otzo.com", "ftp.nz.compress.to", "ftp.ol.almostmy.com",
            "ftp.oracleupdate.dns04.com", "ftp.portal.mrface.com", "ftp.portal.sendsmtp.com", "ftp.portalser.dynamic-dns.net",
            "ftp.praskovya-matveyeva.mefound.com", "ftp.praskovya-ulyanova.dumb1.com", "ftp.products.almostmy.com", "ftp.products.cleansite.us",
            "ftp.products.serveuser.com", "ftp.purchase.lflinkup.org", "ftp.recent.dns-stuff.com", "ftp.recent.fartit.com",
            "ftp.referred.gr8domain.biz", "ftp.referred.yourtrap.com", "ftp.register.ourhobby.com", "ftp.registration2.instanthq.com",
            "ftp.registrations.4pu.com", "ftp.registrations.organiccrap.com", "ftp.remeberdata.iownyour.org", "ftp.reserveds.onedumb.com",
            "ftp.rethem.almostmy.com", "ftp.sdmsg.onmypc.org", "ftp.se.toythieves.com", "ftp.secertnews.mrbasic.com",
            "ftp.senseye.ikwb.com", "ftp.senseye.mrbonus.com", "ftp.septdlluckysystem.jungleheart.com", "ftp.seraphim-yurieva.justdied.com",
            "ftp.serv.justdied.com", "ftp.server1.proxydns.com", "ftp.seyesb.acmetoy.com", "ftp.shugiin.jkub.com",
            "ftp.singed.otzo.com", "ftp.sstday.jkub.com", "ftp.support1.mrface.com", "ftp.supportus.mefound.com",
            "ftp.svc.dynssl.com", "ftp.synssl.dnset.com", "ftp.tamraj.fartit.com", "ftp.tfa.longmusic.com",
            "ftp.thunder.wikaba.com", "ftp.ticket.instanthq.com", "ftp.ticket.serveuser.com", "ftp.tokyofile.2waky.com",
            "ftp.tophost.dynamicdns.co.uk", "ftp.transfer.lflinkup.org", "ftp.transfer.mrbasic.com", "ftp.transfer.vizvaz.com",
            "ftp.ugreen.itemdb.com", "ftp.uk.dynamicdns.org.uk", "ftp.un.ddns.info", "ftp.un.dnsrd.com",
            "ftp.usa.itsaol.com", "ftp.well.itsaol.com", "ftp.well.mrbasic.com", "ftp.wike.wikaba.com",
            "ftp.windowfile.itemdb.com", "ftp.windowsimages.itemdb.com", "ftp.windowsimages.qhigh.com", "ftp.windowsmirrors.vizvaz.com",
            "ftp.windowsupdate.2waky.com", "ftp.windowsupdate.3-a.net", "ftp.windowsupdate.authorizeddns.us", "ftp.windowsupdate.dns05.com",
            "ftp.windowsupdate.esmtp.biz", "ftp.windowsupdate.ezua.com", "ftp.windowsupdate.fartit.com", "ftp.windowsupdate.gettrials.com",
            "ftp.windowsupdate.instanthq.com", "ftp.windowsupdate.jungleheart.com", "ftp.windowsupdate.lflink.com", "ftp.windowsupdate.mrface.com",
            "ftp.windowsupdate.mylftv.com", "ftp.windowsupdate.rebatesrule.net", "ftp.windowsupdate.sellclassics.com", "ftp.windowsupdate.serveusers.com",
            "ftp.yandexr.sellclassics.com", "fu.chromeenter.com", "fu.epac.to", "fuck.ikwb.com",
            "fuckdd.8800.org", "fuckmm.8800.org", "fuckmm.dns-dns.com", "fukuoka.cloud-maste.com",
            "funding-exchange.org", "gavin.ccfchrist.com", "geetkculture.net", "generat.almostmy.com",
            "generousd.hopto.org", "gensuzuki.6600.org", "gh.mysecondarydns.com", "giftbox4u.com",
            "gifuonlineshopping.mynumber.org", "glcloudservice.com", "glicense.shenajou.com", "globalnews.wikaba.com",
            "gmail.com.mailsserver.com", "gmpcw.com", "gold.polopurple.com", "goodmusic.justdied.com",
            "goodsampjp.com", "gooesdataios.instanthq.com", "google.macforlinux.net", "google.usrobothome.com",
            "googlemeail.com", "gostudymbaa.com", "gotourisma.com", "gt4study.com",
            "gtsofta.com", "hackqz.f3322.org", "hamiltion.catholicmmb.com", "hanproud.com",
            "happy.workerisgood.com", "helpdisk.ibmlotus.net", "helpus.ddns.info", "helshellfucde.8866.org",
            "hg8fmv.racing", "hii.qhigh.com", "hk-china.485445bd7ac73d726fd60eef9f7f1044.pw", "hk-china.d8a4d1bc0af4b49721b10b7a6cb6bb29.pw",
            "hk.2012yearleft.com", "hk.cmdnetview.com", "hk.have8000.com", "hk.loveddos.com",
            "hkhzhz.com", "holdmem.dbhubspi.com", "holescontracting.com", "home.trickip.org",
            "hotma11.com", "hotma11.net", "hotmai.info", "hotmail.com.mailsserver.com",
            "hukuoka.cloud-maste.com", "humanitarian-forum-default-rtdb.firebaseio.com", "iamges.itunesmusic.jkub.com", "ibmlotus.net",
            "ibmmsg.strangled.net", "icfeds.cf", "ideasofbusiness.com", "idpmus.hostport9.net",
            "ie.update-windows-microsoft.com", "ijica.in", "im.suibian2010.info", "image.laoscript.org",
            "image.websago.info", "images.defexpoindia14.com", "images.itunesmusic.jkub.com", "images.thedomais.info",
            "images.tokyo-gojp.com", "images.tyoto-go-jp.com", "images.windowsupdate.organiccrap.com", "imap.architectisusa.com",
            "imap.dnset.com", "imap.lflink.com", "imap.onmypc.net", "imap.ygto.com",
            "img.microtoo.info", "img.station155.com", "inbox.webmailgoogle.com", "incloud-obert.com",
            "ingemar.catholicmmb.com", "innocent-isayev.sexidude.com", "innov-tec.com.ua", "inspgon.re26.com",
            "intelnetservice.com", "intelsupport.net", "internet.softupdate-online.top", "interpreter.shenajou.com",
            "investbooking.de", "invoices.sexxxy.biz", "io.jkub.com", "iphone.vizvaz.com",
            "ipv4.applemusic.itemdb.com", "ipv4.itunesmusic.jkub.com", "ipv4.japanenvnews.qpoe.com", "ipv4.microsoftmusic.onedumb.com",
            "ipv4.microsoftupdate.mrbasic.com", "ipv4.microsoftupdate.qhigh.com", "ipv4.windowsupdate.3-a.net", "ipv4.windowsupdate.authorizeddns.org",
            "ipv4.windowsupdate.authorizeddns.us", "ipv4.windowsupdate.dnset.com", "ipv4.windowsupdate.esmtp.biz", "ipv4.windowsupdate.ezua.com",
            "ipv4.windowsupdate.fartit.com", "ipv4.windowsupdate.gettrials.com", "ipv4.windowsupdate.itsaol.com", "ipv4.windowsupdate.lflink.com",
            "ipv4.windowsupdate.lflinkup.com", "ipv4.windowsupdate.mrface.com", "ipv4.windowsupdate.mylftv.com", "ipv4.windowsupdate.nsatcdns.com",
            "ipv4.windowsupdate.x24hr.com", "ipv6microsoft.dlmix.ourdvs.com", "itlans.isasecret.com", "itunesdownload.jkub.com",
            "itunesdownload.vizvaz.com", "itunesdownload.wikaba.com", "itunesimages.itemdb.com", "itunesimages.itsaol.com",
            "itunesimages.qpoe.com", "itunesmirror.fartit.com", "itunesmirror.itsaol.com", "itunesmusic.ikwb.com",
            "itunesmusic.jetos.com", "itunesmusic.jkub.com", "itunesmusic.zzux.com", "itunesupdate.itsaol.com",
            "itunesupdates.organiccrap.com", "iw.mrslove.com", "ixrayeye.com", "james.tffghelth.com",
            "janpan.bigmoney.biz", "janpun.americanunfinished.com", "jap.japanmusicinfo.com", "japan.fuckanti.com",
            "japan.linuxforover.com", "japan.loveddos.com", "japanenvnews.qpoe.com", "japanfilmsite.ikwb.com",
            "japanfst.japanteam.org", "jcie.mofa.ns01.info", "jepsen.r3u8.com", "jica-go-jp.bike",
            "jica-go-jp.biz", "jimin-jp.biz", "jimin.jimindaddy.com", "jimin.mymom.info",
            "jimintokoy.com", "jiussharefiles.ddns.net", "jj.mysecondarydns.com", "jmuroran.com",
            "josadae.ygto.com", "journalide.org", "jp.rakutenmusic.com", "jp.serveuser.com",
            "jp.virhub.biz", "jpn.longmusic.com", "jpnxzshopdata.authorizeddns.org", "jpstarmarket.serveusers.com",
            "jxsuyuisyahooapis.com", "kaka.lehigtapp.com", "kaspernsky.com", "kawasaki.cloud-maste.com",
            "kawasaki.unhamj.com", "kbjr.zvgkbjj.com", "kennedy.tffghelth.com", "key.zzux.com",
            "kikimusic.sellclassics.com", "kimospace.com", "kmd.crabdance.com", "knowledge.sellclassics.com",
            "koala.acsocietyy.com", "krakenfolio.com", "ktgmktanxgvn.r3u8.com", "kxsbwappupdate.dhcp.biz",
            "kztmusiclnk.dnsrd.com", "lan.dynssl.com", "last.p6p6.net", "latestnews.epac.to",
            "latestnews.organiccrap.com", "leedong.longmusic.com", "lennon.fftpoor.com", "lianhuaxinwen.com",
            "library.cpgcorp.org", "license.shenajou.com", "lie.jetos.com", "lion.wchildress.com",
            "livehouse.myz.info", "lizard.poulsenv.com", "login.cdn-chrome.com", "logon.had-one-job.com",
            "lottedfstravel.webbooting.com", "lzf550.r3u8.com", "m.necemarket.com", "ma.vizvaz.com",
            "mac.goldtoyota.com", "mac.methoder.com", "macfee.mrface.com", "maffc.mrface.com",
            "mail.architectisusa.com", "mail.cbppnews.com", "mail.ibmlotus.net", "mail.macforlinux.net",
            "mail.tstartel.org", "mail.upgoogle.com", "mailcarriage.co.uk", "mailj.hostport9.net",
            "mailowl.jkub.com", "mailserever.com", "mailvserver.com", "malcolm.fftpoor.com",
            "malware.dsmtp.com", "manager.architectisusa.com", "manager.jetos.com", "maofajapa.3322.org",
            "markabcinfo.dynamicdns.me.uk", "market.newtrendmicro.com", "martin.sellclassics.com", "mason.vizvaz.com",
            "mb.glbaitech.com", "mbaby.macforlinux.net", "mcafee-service.us.com", "mcafee-upgrade.com",
            "me.scieron.com", "medexplor.thedomais.info", "mediapath.organiccrap.com", "meibubaker.3322.org",
            "meltegorniesto.com", "mesjm.emailfound.info", "message.emailfound.info", "message.p6p6.net",
            "messagea.emailfound.info", "mf.ddns.info", "microcnmlgb.3322.org", "microdef.2288.org",
            "microhome.wikaba.com", "microhotmail.com", "microsofed.com", "microsoft-support.net",
            "microsoft.got-game.org", "microsoft.mrface.com", "microsoftdownload.zzux.com", "microsoftempowering.sendsmtp.com",
            "microsoften.com", "microsoftgame.mrface.com", "microsoftgetstarted.sexidude.com", "microsoftimages.organiccrap.com",
            "microsoftmirror.mrbasic.com", "microsoftmusic.itemdb.com", "microsoftmusic.mrbasic.com", "microsoftmusic.onedumb.com",
            "microsoftqckmanager.pcanywhere.net", "microsoftstore.jetos.com", "microsoftstore.onmypc.net", "microsoftstores.itemdb.com",
            "microsoftupdate.mrbasic.com", "microsoftupdate.qhigh.com", "microsoftupdates.vizvaz.com", "microtech.az",
            "micrsoftware.dsmtp.com", "mine.c3pool.com", "mircsoft.compress.to", "missbc.ca",
            "mivsee.website0012.net", "mmofoojap.2288.org", "mmy.ddns.us", "mobile.2waky.com",
            "mocha.100fanwen.com", "mod.jetos.com", "mofa-go-jp.com", "mofa.dynamic-dns.net",
            "mofa.ns01.info", "mofa.strangled.net", "mongoles.3322.org", "monkey.2012yearleft.com",
            "monkey.windowsupdate.nsatcdns.com", "moscowstdsupdate.toythieves.com", "mrsloveaqx.mrslove.com", "ms.ecc.u-tokyo-ac-jp.com",
            "msboxonline.com", "msedgepackageinfo.com", "msedgeupdate.net", "mseupdate.ourhobby.com",
            "msg.ezua.com", "msn.incloud-go.com", "msstorageazure.com", "msstorageboxes.com",
            "mtonline0416.dyndns.org", "muller.exprenum.com", "music.acmetoy.com", "music.applemusic.itemdb.com",
            "music.cleansite.us", "music.websegoo.net", "musicfile.ikwb.com", "musicinfo.everydayfilmlink.com",
            "musicjj.zzux.com", "musiclinker.jkub.com", "musicsecph.squirly.info", "mx.yetrula.eu",
            "myexpertforum.com", "mymusicbox.lflinkup.org", "mymusicbox.vizvaz.com", "mynutrition2go.orderlunchesatwork.com",
            "myphpwebsite.itsaol.com", "myrestroomimage.isasecret.com", "mytodaynews.publicvm.com", "mytwhomeinst.sendsmtp.com",
            "myurinikoreaaps.ninth.biz", "na.americanunfinished.com", "na.onmypc.org", "nasa.xxuz.com",
            "nec.website0012.net", "netviewremote.com", "newdata.ygto.com", "newminigolf.com",
            "news.100fanwen.com", "news.japanteam.org", "news.turkceil.tk", "news.voanews.hk",
            "newsdata.jkub.com", "newsfile.toythieves.com", "newsplacec.com", "newsreport.justdied.com",
            "newsroom.cleansite.info", "newstepsco.com", "newtrendmicro.com", "nezwq.ezua.com",
            "ngcc.8800.org", "nk10.belowto.com", "nk20.belowto.com", "nlddnsinfo.https443.org",
            "nmrx.mrbonus.com", "nn.dynssl.com", "no.authorizeddns.org", "node.mofaess.com",
            "nodns2.qipian.org", "nokia1umia.com", "nordicmademedia.com", "nposnewsinfo.qhigh.com",
            "ns.glbaitech.com", "ns1.belowto.com", "ns1.pickcars.net", "ns1.tlchs2.ml",
            "ns2.belowto.com", "ns21.belowto.com", "ns22.belowto.com", "ns4.belowto.com",
            "ns5.belowto.com", "nsa.mefound.com", "nt.mynumber.org", "nttdata.otzo.com",
            "nunluck.re26.com", "nxmnv.site", "nz.compress.to", "officeaddons.com",
            "officechoiceau-my.sharepoint.com", "officestoragebox.com", "oipbl.com", "ol.almostmy.com",
            "oms.sindeali.com", "online.softupdate-online.top", "online.tm", "oop.jumpingcrab.com",
            "openmofa.8866.org", "opsonew3org.sg", "oracleupdate.dns04.com", "os.microsoft-support.net",
            "osaka-jpgo.com", "osce-press.org", "outlook.otzo.com", "outlook.sindeali.com",
            "owlmedia.mefound.com", "pbxcloudeservices.com", "pbxphonenetwork.com", "pbxsources.com",
            "pcmsar.net", "peopleinfodata.3-a.net", "phptecinfohelp.itemdb.com", "pic.nicklockluckydog.org",
            "pictures.everydayfilmlink.com", "pj.qpoe.com", "points.mofaess.com", "pool.hashvault.pro",
            "pool.minexmr.com", "pool.supportxmr.com", "pop.architectisusa.com", "pop.loveddos.com",
            "portal.mrface.com", "portal.sendsmtp.com", "portalser.dynamic-dns.net", "poulsenv.com",
            "praskovya-matveyeva.mefound.com", "praskovya-ulyanova.dumb1.com", "premium.redforlinux.com", "procore.orderlunchesatwork.com",
            "products.almostmy.com", "products.cleansite.us", "products.serveuser.com", "program.acmetoy.com",
            "prrmes4019.r3u8.com", "purchase.lflinkup.org", "q6.niushenghuo.info", "qf.laoscript.org",
            "qtds1979.3322.org", "qtds1979.gicp.net", "quick.oldbmwy.com", "qwepoi123098.com",
            "qwer9876.vicp.cc", "radiorig.com", "rain.orctldl.windowsupdate.authorizeddns.us", "rapidcomments.com",
            "rchosts.com", "rdns-4.infoproduto1.tk", "read.xxuz.com", "recent.dns-stuff.com",
            "recent.fartit.com", "record.hostport9.net", "record.webssl9.info", "record.wschandler.com",
            "referred.gr8domain.biz", "referred.yourtrap.com", "register.ourhobby.com", "registration2.instanthq.com",
            "registrations.4pu.com", "registrations.organiccrap.com", "repocket.com", "report.perrydale.com",
            "reports.tomorrowforgood.com", "reserveds.onedumb.com", "resources.applemusic.itemdb.com", "rethem.almostmy.com",
            "rlbeiydn.hi.r3u8.com", "rpt.perrydale.com", "rt.blankchair.com", "rtg.jrwr.space",
            "saiyo.exprenum.com", "sakai.unhamj.com", "salvaiona.com", "sappore.cloud-maste.com",
            "sapporo.cloud-maste.com", "sapporot.com", "sat.suayay.com", "saverd.re26.com",
            "sb.iffymonkey.com", "sbmsa.wiki", "sbuudd.webssl9.info", "sc.weboot.info",
            "scholz-versand.com", "scorpion.poulsenv.com", "scripts.3-a.net", "scrlk.exprenum.com",
            "sdmsg.onmypc.org", "se.toythieves.com", "sea.websegoo.net", "search.ibmlotus.net",
            "secertnews.mrbasic.com", "secmicrosooo.6600.org", "secserverupdate.toh.info", "secure.orderlunchesatwork.com",
            "secure2.sophosrv.com", "security-updater-default-rtdb.firebaseio.com", "sell.mofaess.com", "sema.linuxsofta.com",
            "send.have8000.com", "send.mofa.ns01.info", "sendmsg.jumpingcrab.com", "senseye.ikwb.com",
            "senseye.mrbonus.com", "septdlluckysystem.jungleheart.com", "seraphim-yurieva.justdied.com", "serv.justdied.com",
            "server1.micoosofts.com", "server1.proxydns.com", "severeweatheralerts02.severeweatheralerts.net", "severeweatheralerts02.severeweatheralerts00.severeweatheralerts.net",
            "seyesb.acmetoy.com", "sg.minexmr.com", "sh.chromeenter.com", "sha.25u.com",
            "sha.ikwb.com", "shadowgolden.10dig.net", "shoppingcentre.station155.com", "shrimp.bdoncloud.com",
            "shrimp.usffunicef.com", "shugiin.jkub.com", "signup.l3p95.net", "singed.otzo.com",
            "siteinit.info", "sky.oldbmwy.com", "skypecommunications.net", "sma.jimindaddy.com",
            "smartmediaconverter02.smartmediaconverter00.smartmediaconverter.com", "smo.gadskysun.com", "smtp.architectisusa.com", "smtp.macforlinux.net",
            "smtp2.theyardservice.com", "smtp230.toldweb.com", "snn1.mhysl.org", "snn2.mhysl.org",
            "snn3.mhysl.org", "softupdate-online.top", "softupdates.info", "somthing.re26.com",
            "sourceslabs.com", "speedshare.app", "ssl.mcafee-upgrade.com", "sstday.jkub.com",
            "st.kinopoisksu.com", "start.usrobothome.com", "static.mhysl.org", "static.theyardservice.com",
            "stevenlf.com", "stockmarketon.com", "stone.jumpincrab.com", "stone.jumpingcrab.com",
            "stonecrestnews.com", "store.outlook-microsoft.net", "storm-alerts02.storm-alerts00.storm-alerts.net", "stsnews.com",
            "style.u-tokyo-ac-jp.com", "support.f--secure.com", "support1.mrface.com", "supportcdn-default-rtdb.firebaseio.com",
            "supportus.mefound.com", "suroot.com", "svc.dynssl.com", "sxl1979.gicp.net",
            "synssl.dnset.com", "sz.thedomais.info", "tacomanewspaper.com", "taipei.yourtrap.com",
            "taipeifoodsite.ocry.com", "tamraj.fartit.com", "teachingdrive.com", "techiefly.com",
            "telegraph.mefound.com", "test.mcafee-upgrade.com", "test.usyahooapis.com", "tfa.longmusic.com",
            "theadminforum.com", "theyardservice.com", "thinkofnews.com", "tianshao007.vicp.cc",
            "ticket.instanthq.com", "ticket.jetos.com", "ticket.serveuser.com", "tidatacenter.shenajou.com",
            "tisdatacenter.shenajou.com", "tisupdateinfo.faqserv.com", "tokyo-gojp.com", "tokyofile.2waky.com",
            "tophost.dynamicdns.co.uk", "tor-projects.org", "toya.7766.org", "transfer.lflinkup.org",
            "transfer.mrbasic.com", "transfer.vizvaz.com", "transferwiser.io", "transplugin.io",
            "trasul.mypicture.info", "travel.tripmans.com", "travelyokogawafz.fartit.com", "trendignews.com",
            "trendmicroupdate.shenajou.com", "trendsecurity.shenajou.com", "trout.belowto.com", "tstartel.org",
            "tv.goldtoyota.com", "tw.2012yearleft.com", "tw.mcafee-upgrade.com", "twmusic.proxydns.com",
            "twnic.ignorelist.com", "twpeoplemusicsite.my03.com", "twsslpopservupro.dynssl.com", "twtravelinfomation.toythieves.com",
            "twx.mynumber.org", "u1.fartit.com", "u1.haoyujd.info", "ubuntusofta.com",
            "ugreen.itemdb.com", "ui.hdcdui.com", "uk.dynamicdns.org.uk", "ukuoka.cloud-maste.com",
            "ultimedia.vmmini.com", "un.ddns.info", "un.dnsrd.com", "unhamj.com",
            "unspa.hostport9.net", "upd488.windowservicecemter.com", "update.arkouowi.com", "update.dnsqaz.com",
            "update.kaspernsky.com", "update.micrdsoft.com", "update.nfkllyuisyahooapis.com", "update.softupdate-online.top",
            "update.yourtrap.com", "updatemirrors.fartit.com", "updates.itsaol.com", "updateservicecenter.com",
            "upgrade.ibmlotus.net", "upgrade.newtrendmicro.com", "ups.improvejpese.com", "urearapetsu.com",
            "us-west.minexmr.com", "us.mcafee-upgrade.com", "usa.got-game.org", "usa.itsaol.com",
            "usa.japanteam.org", "usaid.theyardservice.com", "usbage.gicp.net", "usiness.vmmini.com",
            "ut-portal-u-tokyo-ac-jp.tyoto-go-jp.com", "uu.logon-live.com", "uu.niushenghuo.info", "ux.niushenghuo.info",
            "v4.appledownload.ourhobby.com", "v4.itunesmusic.jkub.com", "v4.microsoftmusic.onedumb.com", "v4.microsoftupdate.mrbasic.com",
            "v4.windowsupdate.authorizeddns.org", "v4.windowsupdate.dedgesuite.net", "v4.windowsupdate.dnset.com", "v4.windowsupdate.itsaol.com",
            "v4.windowsupdate.lflinkup.com", "v4.windowsupdate.mrface.com", "v4.windowsupdate.nsatcdns.com", "v4.windowsupdate.x24hr.com",
            "v4.windowsupdates.dnsrd.com", "veryhuai.info", "video.today-nytimes.com", "video.vmdnsup.org",
            "visualstudio.authorizeddns.net", "visualstudiofactory.com", "vm.vmdnsup.org", "vmyiersend.websago.info",
            "vmyisan.website0012.net", "voov.2288.org", "vscue.com", "wbmail.city-library.com",
            "wcxh.mynetav.net", "wdsupdates.com", "web.dpp.rrims.org", "web.paramerat.com",
            "webdirectnews.dynamicdns.biz", "webinfoseco.ygto.com", "webjz.9966.org", "webmail.tstartel.org",
            "webmailentry.jetos.com", "webmonder.gicp.net", "webposter.gicp.net", "websiteboo.website0012.net",
            "websqlnewsmanager.ninth.biz", "webwxjz.3322.org", "well.itsaol.com", "well.mrbasic.com",
            "whale.toshste.com", "whellbuy.wschandler.com", "whois.nictr.info", "whyis.haoyujd.info",
            "wike.wikaba.com", "wildhorses.awardspace.info", "win7.myz.info", "windowcsupdates.com",
            "windowfile.itemdb.com", "windowservicecentar.com", "windowservicecenter.com", "windowsimages.itemdb.com",
            "windowsimages.qhigh.com", "windowsmirrors.vizvaz.com", "windowsstores.gettrials.com", "windowsstores.organiccrap.com",
            "windowsupdate.2waky.com", "windowsupdate.3-a.net", "windowsupdate.acmetoy.com", "windowsupdate.authorizeddns.net",
            "windowsupdate.authorizeddns.org", "windowsupdate.authorizeddns.us", "windowsupdate.com.mwcname.com", "windowsupdate.dedgesuite.net",
            "windowsupdate.dns05.com", "windowsupdate.dnset.com", "windowsupdate.esmtp.biz", "windowsupdate.ezua.com",
            "windowsupdate.fartit.com", "windowsupdate.gettrials.com", "windowsupdate.instanthq.com", "windowsupdate.itsaol.com",
            "windowsupdate.jungleheart.com", "windowsupdate.lflink.com", "windowsupdate.mrface.com", "windowsupdate.mylftv.com",
            "windowsupdate.nsatcdns.com", "windowsupdate.organiccrap.com", "windowsupdate.rebatesrule.net", "windowsupdate.sellclassics.com",
            "windowsupdate.serveusers.com", "windowsupdate.vizvaz.com", "windowsupdate.wcwname.com", "windowsupdate.x24hr.com",
            "windowsupdate.ygto.com", "windowsupdates.dnset.com", "windowsupdates.ezua.com", "windowsupdates.ikwb.com",
            "windowsupdates.itemdb.com", "windowsupdates.proxydns.com", "winserverupdates.com", "worldhomeoutlet.com",
            "woyaofanwen.com", "wthelpdesk.com", "www-meti-go-jp.tyoto-go-jp.com", "www.2014.zzux.com",
            "www.97sm.com", "www.9gowg.tech", "www.abdominal.faqserv.com", "www.additional.sexidude.com",
            "www.afc.https443.org", "www.aiisoo.com", "www.androidmusicapp.onmypc.us", "www.announcements.toythieves.com",
            "www.anx-own-334.mrbasic.com", "www.apple.ikwb.com", "www.appledownload.ourhobby.com", "www.appleimages.itemdb.com",
            "www.appleimages.longmusic.com", "www.appleimages.organiccrap.com", "www.applejuice.itemdb.com", "www.applemirror.organiccrap.com",
            "www.applemirror.squirly.info", "www.applemusic.isasecret.com", "www.applemusic.itemdb.com", "www.applemusic.wikaba.com",
            "www.applemusic.xxuz.com", "www.applemusic.zzux.com", "www.appleupdate.itemdb.com", "www.appleupdateurl.2waky.com",
            "www.aprilmusic.com", "www.architectisusa.com", "www.army.xxuz.com", "www.art.p6p6.net",
            "www.asfzx.x24hr.com", "www.availab.wikaba.com", "www.availability.justdied.com", "www.avasters.com",
            "www.avgfree.us", "www.babymusicsitetr.mymom.info", "www.back.jungleheart.com", "www.balance1.wikaba.com",
            "www.be.mrslove.com", "www.belowto.com", "www.billing.organiccrap.com", "www.blaaaaaaaaaaaa.windowsupdate.3-a.net",
            "www.bqcpu.com", "www.brand.fartit.com", "www.bulletproof.squirly.info", "www.cabbage.iownyour.biz",
            "www.cbppnews.com", "www.ccupdatedata.authorizeddns.net", "www.cdn.incloud-go.com", "www.center.shenajou.com",
            "www.chaindungeons.com", "www.cia.ezua.com", "www.cia.toh.info", "www.civilwar123.authorizeddns.org",
            "www.civilwar520.onmypc.org", "www.cloud-maste.com", "www.cnnews.mylftv.com", "www.commissioner.shenajou.com",
            "www.commons.onedumb.com", "www.contractus.qpoe.com", "www.corp-dnsonline.itsaol.com", "www.courier.jetos.com",
            "www.cress.mynetav.net", "www.ctdl.windowsupdate.nsatcdns.com", "www.ctldl.microsoftupdate.qhigh.com", "www.ctldl.windowsupdate.authorizeddns.us",
            "www.ctldl.windowsupdate.esmtp.biz", "www.ctldl.windowsupdate.mrface.com", "www.cwiinatonal.com", "www.dasoftactivemodule.toythieves.com",
            "www.dasonews.youdontcare.com", "www.daughter.vizvaz.com", "www.de.onmypc.info", "www.details.squirly.info",
            "www.development.shenajou.com", "www.devilcase.acmetoy.com", "www.disruptive.https443.net", "www.dns-hinettw.25u.com",
            "www.document.shenajou.com", "www.domainnow.yourtrap.com", "www.download.windowsupdate.nsatcdns.com", "www.dreamsture.iego.cn",
            "www.ea.onmypc.info", "www.eddo.qpoe.com", "www.ehshiroshima.mylftv.com", "www.eric-averyanov.wha.la",
            "www.eu.acmetoy.com", "www.eu.wha.la", "www.express.lflinkup.com", "www.extraordinary.dynamic-dns.net",
            "www.f068v.site", "www.facefile.fartit.com", "www.feed.jungleheart.com", "www.fertile.authorizeddns.net",
            "www.file.zzux.com", "www.findme.epac.to", "www.fire.mrface.com", "www.firstnews.jkub.com",
            "www.fjs.wikaba.com", "www.foal.wchildress.com", "www.fr.wikaba.com", "www.freegamecenter.onedumb.com",
            "www.fruit.qhigh.com", "www.fuck.ikwb.com", "www.fuckmm.dns-dns.com", "www.fukuoka.cloud-maste.com",
            "www.g3ypf.online", "www.garlic.dyndns.pro", "www.generat.almostmy.com", "www.glicense.shenajou.com",
            "www.go-gga.com", "www.goldtoyota.com", "www.goodmusic.justdied.com", "www.gooesdataios.instanthq.com",
            "www.googlegemail.com", "www.grammar.jkub.com", "www.helpus.ddns.info", "www.hii.qhigh.com",
            "www.hinetonlinedns.dns05.com", "www.hkdm688.com", "www.home.trickip.org", "www.ibmlotus.net",
            "www.incloud-go.com", "www.innocent-isayev.sexidude.com", "www.interpreter.shenajou.com", "www.invoices.sexxxy.biz",
            "www.iphone.vizvaz.com", "www.ipv4.microsoftupdate.mrbasic.com", "www.ipv4.windowsupdate.3-a.net", "www.ipv4.windowsupdate.esmtp.biz",
            "www.ipv4.windowsupdate.fartit.com", "www.ipv4.windowsupdate.lflink.com", "www.ipv4.windowsupdate.mrface.com", "www.ipv4.windowsupdate.mylftv.com",
            "www.ipv4.windowsupdate.nsatcdns.com", "www.itlans.isasecret.com", "www.itunesdownload.jkub.com", "www.itunesdownload.vizvaz.com",
            "www.itunesdownload.wikaba.com", "www.itunesimages.itemdb.com", "www.itunesimages.itsaol.com", "www.itunesimages.qpoe.com",
            "www.itunesmirror.fartit.com", "www.itunesmirror.itsaol.com", "www.itunesmusic.ikwb.com", "www.itunesmusic.jetos.com",
            "www.itunesmusic.jkub.com", "www.itunesmusic.zzux.com", "www.itunesupdate.itsaol.com", "www.itunesupdates.organiccrap.com",
            "www.jadl-or.com", "www.japanenvnews.qpoe.com", "www.japanteam.org", "www.jd978.com",
            "www.jimin.jimindaddy.com", "www.jimin.mymom.info", "www.jp.serveuser.com", "www.jpnappstore.ourhobby.com",
            "www.jpnewslogs.sendsmtp.com", "www.jpnxzshopdata.authorizeddns.org", "www.kawasaki.cloud-maste.com", "www.kawasaki.unhamj.com",
            "www.key.zzux.com", "www.kimozone.com", "www.knowledge.sellclassics.com", "www.lan.dynssl.com",
            "www.last.p6p6.net", "www.latestnews.epac.to", "www.latestnews.organiccrap.com", "www.leedong.longmusic.com",
            "www.leeks.mrbonus.com", "www.leimeng.com.tw", "www.liberty.acmetoy.com", "www.license.shenajou.com",
            "www.lion.wchildress.com", "www.loveddos.com", "www.macfee.mrface.com", "www.macforlinux.net",
            "www.maffc.mrface.com", "www.malware.dsmtp.com", "www.manager.jetos.com", "www.markabcinfo.dynamicdns.me.uk",
            "www.mason.vizvaz.com", "www.mcafee-service.us.com", "www.mcafee-upgrade.com", "www.mcafeea.cf",
            "www.mediapath.organiccrap.com", "www.meiji-ac-jp.com", "www.messagea.emailfound.info", "www.micoosofts.com",
            "www.microsoft-support.net", "www.microsoft.got-game.org", "www.microsoft.mrface.com", "www.microsoftempowering.sendsmtp.com",
            "www.microsoftgame.mrface.com", "www.microsoftgetstarted.sexidude.com", "www.microsoftimages.organiccrap.com", "www.microsoftmirror.mrbasic.com",
            "www.microsoftmusic.itemdb.com", "www.microsoftmusic.mrbasic.com", "www.microsoftqckmanager.pcanywhere.net", "www.microsoftstore.onmypc.net",
            "www.microsoftupdate.mrbasic.com", "www.microsoftupdate.qhigh.com", "www.micrsoftware.dsmtp.com", "www.mircsoft.compress.to",
            "www.mmy.ddns.us", "www.mobile.2waky.com", "www.mod.jetos.com", "www.mofa.dynamic-dns.net",
            "www.mofa.ns01.info", "www.moonnightthse.zyns.com", "www.moscowdic.trickip.org", "www.moscowstdsupdate.toythieves.com",
            "www.mseupdate.ourhobby.com", "www.msg.ezua.com", "www.msn.incloud-go.com", "www.musicfile.ikwb.com",
            "www.musicjj.zzux.com", "www.musicsecph.squirly.info", "www.myhomemusic.com", "www.mymusicbox.lflinkup.org",
            "www.mymusicbox.vizvaz.com", "www.myrestroomimage.isasecret.com", "www.mytwhomeinst.sendsmtp.com", "www.myurinikoreaaps.ninth.biz",
            "www.n-fit-sub.com", "www.na.americanunfinished.com", "www.na.onmypc.org", "www.networkjpnzee.mynetav.org",
            "www.newcityoforward.rebatesrule.net", "www.newdnssec-info.4mydomain.com", "www.newsdata.jkub.com", "www.newsfile.toythieves.com",
            "www.newsroom.cleansite.info", "www.newtrendmicro.com", "www.nlddnsinfo.https443.org", "www.nmrx.mrbonus.com",
            "www.no.authorizeddns.org", "www.nposnewsinfo.qhigh.com", "www.nsa.mefound.com", "www.nt.mynumber.org",
            "www.nttdata.otzo.com", "www.nuisance.serveusers.com", "www.nz.compress.to", "www.ol.almostmy.com",
            "www.oldbmwy.com", "www.onion.jkub.com", "www.onlinednsserver.sendsmtp.com", "www.oracleupdate.dns04.com",
            "www.oyster.jkub.com", "www.p6p6.net", "www.packetsdsquery.dns05.com", "www.paramerat.com",
            "www.pepper.sexxxy.biz", "www.phptecinfohelp.itemdb.com", "www.pickled.myddns.com", "www.polopurple.com",
            "www.portal.mrface.com", "www.portal.sendsmtp.com", "www.portalser.dynamic-dns.net", "www.praskovya-matveyeva.mefound.com",
            "www.praskovya-ulyanova.dumb1.com", "www.products.almostmy.com", "www.products.cleansite.us", "www.products.serveuser.com",
            "www.purchase.lflinkup.org", "www.rainbow.mypop3.org", "www.re26.com", "www.read.xxuz.com",
            "www.recent.dns-stuff.com", "www.recent.fartit.com", "www.redflower.isasecret.com", "www.referred.gr8domain.biz",
            "www.referred.yourtrap.com", "www.register.ourhobby.com", "www.registration2.instanthq.com", "www.registrations.4pu.com",
            "www.registrations.organiccrap.com", "www.remeberdata.iownyour.org", "www.reserveds.onedumb.com", "www.rethem.almostmy.com",
            "www.rg197.win", "www.sakai.unhamj.com", "www.sakuranorei.com", "www.sapporo.cloud-maste.com",
            "www.sauerkraut.sellclassics.com", "www.saverd.re26.com", "www.sbuudd.webssl9.info", "www.sdmsg.onmypc.org",
            "www.se.toythieves.com", "www.secertnews.mrbasic.com", "www.secnetshit.com", "www.secserverupdate.toh.info",
            "www.senseye.ikwb.com", "www.senseye.mrbonus.com", "www.septdlluckysystem.jungleheart.com", "www.seraphim-yurieva.justdied.com",
            "www.serv.justdied.com", "www.server1.proxydns.com", "www.seyesb.acmetoy.com", "www.showy.almostmy.com",
            "www.shugiin.jkub.com", "www.sindeali.com", "www.singed.otzo.com", "www.sojourner.mypicture.info",
            "www.sstday.jkub.com", "www.support1.mrface.com", "www.supportus.mefound.com", "www.svc.dynssl.com",
            "www.sweetheart.sexxxy.biz", "www.synssl.dnset.com", "www.tamraj.fartit.com", "www.telegraph.mefound.com",
            "www.tendonsof.com", "www.tfa.longmusic.com", "www.thunder.wikaba.com", "www.ticket.instanthq.com",
            "www.ticket.serveuser.com", "www.tisupdateinfo.faqserv.com", "www.tokyofile.2waky.com", "www.transfer.mrbasic.com",
            "www.tstartel.org", "www.twgovernmentinfo.acmetoy.com", "www.twmusic.proxydns.com", "www.twsslpopservupro.dynssl.com",
            "www.twx.mynumber.org", "www.unhamj.com", "www.usa.itsaol.com", "www.usa.japanteam.org",
            "www.usffunicef.com", "www.ut-portal-u-tokyo-ac-jp.tyoto-go-jp.com", "www.v4.windowsupdate.mrface.com", "www.v4.windowsupdate.nsatcdns.com",
            "www.visualstudio.authorizeddns.net", "www.vmmini.com", "www.wchildress.com", "www.webdirectnews.dynamicdns.biz",
            "www.webmailentry.jetos.com", "www.websqlnewsmanager.ninth.biz", "www.well.mrbasic.com", "www.windowsimages.qhigh.com",
            "www.windowsupdate.acmetoy.com", "www.windowsupdate.authorizeddns.net", "www.windowsupdate.authorizeddns.org", "www.windowsupdate.dnset.com",
            "www.windowsupdate.ezua.com", "www.windowsupdate.fartit.com", "www.windowsupdate.gettrials.com", "www.windowsupdate.instanthq.com",
            "www.windowsupdate.itsaol.com", "www.windowsupdate.jungleheart.com", "www.windowsupdate.lflink.com", "www.windowsupdate.mrface.com",
            "www.windowsupdate.mylftv.com", "www.windowsupdate.nsatcdns.com", "www.windowsupdate.organiccrap.com", "www.windowsupdate.rebatesrule.net",
            "www.windowsupdate.sellclassics.com", "www.windowsupdate.serveusers.com", "www.windowsupdate.x24hr.com", "www.wordpress.zzux.com",
            "www.yacooll.com", "www.yahoo.incloud-go.com", "www.yahooip.net", "www.yahooprotect.com",
            "www.yahooprotect.net", "www.yandexr.sellclassics.com", "www.yeahyeahyeahs.3322.org", "www.yokohamajpinstaz.mrbonus.com",
            "www.zaigawebinfo.rebatesrule.net", "www.zebra.incloud-go.com", "www2.qpoe.com", "www2.zyns.com",
            "www2.zzux.com", "x7.usyahooapis.com", "xc.chromeenter.com", "xi.dyndns.pro",
            "xi.sexxxy.biz", "xmr-asia1.nanopool.org", "xmr-au1.nanopool.org", "xmr-eu1.nanopool.org",
            "xmr-eu2.nanopool.org", "xmr-jp1.nanopool.org", "xmr-us-east1.nanopool.org", "xmr-us-west1.nanopool.org",
            "xmr.2miners.com", "xmr.f2pool.com", "xmr.hashcity.org", "xmrpool.eu",
            "xread10821.9966.org", "xsince.tk", "xt.dnset.com", "xyrn998754.2288.org",
            "yah000rg.com", "yahoo.incloud-go.com", "yahooadmin.net", "yahoorigist.com",
            "yallago.cu.cc", "yandexr.sellclassics.com", "yeahyeahyeahs.3322.org", "yeap1.jumpingcrab.com",
            "yfrfyhf.youdontcare.com", "yo.acmetoy.com", "yugoogless.3322.org", "yunwu1.xicp.net",
            "yz.chromeenter.com", "za.myftp.info", "zabbix.servercontrols.pw", "zacharryblogs.com",
            "zafronecromien.com", "zaigawebinfo.rebatesrule.net", "zccw.cc", "zebra.bdoncloud.com",
            "zebra.incloud-go.com", "zebra.unhamj.com", "zebra.usffunicef.com", "zebra.wthelpdesk.com",
            "zero.pcanywhere.net", "zg.ns02.biz", "zhousafe.com", "zone.demoones.com"
        };

        /// <summary>
        /// Serialises every change to _blockedDomains and every rewrite of the hosts file, so two
        /// callers cannot interleave their temporary-file swaps or roll back each other's commits.
        /// On every path that touches the file, the status properties are also assigned while it is
        /// held.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Starts true and reflects only the most recent file operation. Any failed rewrite sets it
        /// false and any successful one sets it true, whichever public method performed it. Start
        /// treats a false value as a reason to write again even when IsEnabled is already true.
        /// </summary>
        public bool EnforcementHealthy { get; private set; } = true;

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads
        /// block or unblock names. Later changes never appear in an array already returned.
        /// </summary>
        public IReadOnlyCollection<string> BlockedDomains
        {
            get
            {
                lock (_lock)
                {
                    return _blockedDomains.ToArray();
                }
            }
        }

        /// <summary>
        /// Changed only by Start and Stop. While it is false, BlockDomain and UnblockDomain edit
        /// only the in-memory set and leave the file alone. ApplyBlocklist and RemoveBlocklist
        /// write regardless of it and never change it.
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Null after every successful operation. Otherwise it holds either the invalid-input
        /// message or the message built by TryRewriteManagedLines, which says whether the rollback
        /// also failed.
        /// </summary>
        public string? LastError { get; private set; }

        /// <summary>
        /// Holds the number of entries in the block set as of the last successful blocklist write,
        /// for example 3 after writing three names. It drops to 0 after Stop or RemoveBlocklist
        /// succeeds. Failed writes, and set changes made while disabled, leave it unchanged.
        /// </summary>
        public int BlockedQueryCount { get; private set; }

        /// <summary>
        /// Writes the full block list into the hosts file and marks enforcement on. A call made
        /// while already enabled and healthy returns true without touching the file. A call made
        /// while enabled but unhealthy retries the write, so Start also serves to recover after a
        /// failure. Returns false with LastError set when the write fails.
        /// </summary>
        public bool Start()
        {
            lock (_lock)
            {
                // Skipping the write when both flags are true keeps repeated Start calls from
                // touching the file. An unhealthy state always forces a new attempt.
                if (IsEnabled && EnforcementHealthy)
                {
                    return true;
                }

                // On failure IsEnabled is cleared even if it was true before, so a failed retry
                // leaves the object reporting enforcement off. The file was either never replaced
                // or was restored from the replacement backup, unless the rollback also failed,
                // which LastError then states.
                if (!TryRewriteManagedLines(includeBlocklist: true, out var error))
                {
                    IsEnabled = false;
                    EnforcementHealthy = false;
                    LastError = error;
                    return false;
                }

                // Success marks enforcement on and healthy and clears any earlier error, including
                // one left by a failed Stop or mutator.
                IsEnabled = true;
                EnforcementHealthy = true;
                LastError = null;
                
                // Counts in-memory entries. The file gets one line per distinct normalised name.
                BlockedQueryCount = _blockedDomains.Count;

                return true;
            }
        }

        /// <summary>
        /// Rewrites the hosts file with every marker-tagged line stripped and marks enforcement
        /// off. Unlike Start it has no early return, so it attempts a rewrite even when already
        /// disabled. That also clears managed lines left in the file by an earlier run.
        /// </summary>
        public bool Stop()
        {
            lock (_lock)
            {
                // A failed removal leaves IsEnabled as it was. A caller that was enforcing
                // therefore still sees enforcement reported on, while EnforcementHealthy is false
                // and LastError explains the failure.
                if (!TryRewriteManagedLines(includeBlocklist: false, out var error))
                {
                    EnforcementHealthy = false;
                    LastError = error;
                    return false;
                }

                // Enforcement is reported off only after the file no longer holds managed lines.
                IsEnabled = false;
                EnforcementHealthy = true;
                LastError = null;
                // Zero because this write left no managed lines in the file.
                BlockedQueryCount = 0;

                return true;
            }
        }

        /// <summary>
        /// Adds one host name to the block set and, while enforcement is on, rewrites the file at
        /// once. Input goes through TryNormalizeDomain first, so " Example.COM. " is stored as
        /// example.com. Invalid input sets LastError and returns false without taking the lock. A
        /// name that is already present still returns true, and a rewrite still follows if
        /// enforcement is on.
        /// </summary>
        public bool BlockDomain(string domain)
        {
            // Validation happens before the lock, so malformed input never reaches the set or the
            // file.
            if (!TryNormalizeDomain(domain, out var normalized))
            {
                LastError = "Enter a valid DNS host name.";
                return false;
            }

            lock (_lock)
            {
                // Add returns false for a name that is already present. That result decides below
                // whether a failed write must undo the insertion.
                var added = _blockedDomains.Add(normalized);
                // While disabled, the change lives only in memory and reaches the file on the next
                // Start or ApplyBlocklist. The call reports success without any file access.
                if (!IsEnabled)
                {
                    LastError = null;
                    return true;
                }

                // Rewrites the whole managed section from the updated set rather than appending
                // one line, so after success the managed lines match the set exactly.
                if (TryRewriteManagedLines(includeBlocklist: true, out var error))
                {
                    EnforcementHealthy = true;
                    LastError = null;
                    BlockedQueryCount = _blockedDomains.Count;
                    return true;
                }

                // Undo only a fresh insertion, returning the set to its state before this call. A
                // name that was already blocked before the call stays in the set.
                if (added)
                {
                    _blockedDomains.Remove(normalized);
                }

                // The failed write leaves IsEnabled true while EnforcementHealthy turns false, so
                // a later Start will retry instead of returning early.
                EnforcementHealthy = false;
                LastError = error;
                return false;
            }
        }

        /// <summary>
        /// Mirror of BlockDomain: removes the normalised name and, while enforcement is on,
        /// rewrites the file. Removing a name that was never blocked still returns true, and when
        /// enabled it still triggers a full rewrite.
        /// </summary>
        public bool UnblockDomain(string domain)
        {
            // Removal uses the same normalisation as blocking, so Example.COM. removes the entry
            // stored as example.com.
            if (!TryNormalizeDomain(domain, out var normalized))
            {
                LastError = "Enter a valid DNS host name.";
                return false;
            }

            lock (_lock)
            {
                // Remove reports whether the normalised name was present. That decides whether a
                // failed write must put the name back.
                var removed = _blockedDomains.Remove(normalized);
                if (!IsEnabled)
                {
                    // While disabled, the removal affects only memory. After a successful Stop the
                    // file holds no managed lines, so there is nothing there to update.
                    LastError = null;
                    return true;
                }

                // Success re-derives BlockedQueryCount from the smaller set, for example 4 entries
                // becoming 3.
                if (TryRewriteManagedLines(includeBlocklist: true, out var error))
                {
                    EnforcementHealthy = true;
                    LastError = null;
                    BlockedQueryCount = _blockedDomains.Count;
                    return true;
                }

                // Restore the name only if this call removed it, returning the set to the state it
                // had before the call.
                if (removed)
                {
                    _blockedDomains.Add(normalized);
                }

                // As with BlockDomain, IsEnabled stays true here, so a later Start retries the
                // write.
                EnforcementHealthy = false;
                LastError = error;
                return false;
            }
        }

        /// <summary>
        /// Writes the current block set to the file without reading or changing IsEnabled, for
        /// example to reassert the entries after the file was edited outside this class. Calling it
        /// while disabled puts entries in the file while IsEnabled stays false, and BlockDomain and
        /// UnblockDomain then skip the file until Start.
        /// </summary>
        public bool ApplyBlocklist()
        {
            lock (_lock)
            {
                // Failure is reported through EnforcementHealthy and LastError exactly as the
                // mutators report it.
                if (!TryRewriteManagedLines(includeBlocklist: true, out var error))
                {
                    EnforcementHealthy = false;
                    LastError = error;
                    return false;
                }

                EnforcementHealthy = true;
                LastError = null;
                // Success re-derives the count from the set that was just written.
                BlockedQueryCount = _blockedDomains.Count;
                return true;
            }
        }

        /// <summary>
        /// Strips all managed lines without changing IsEnabled. Start returns early when IsEnabled
        /// and EnforcementHealthy are both true, so while enabled the entries come back through
        /// ApplyBlocklist, or through BlockDomain or UnblockDomain, which rewrite the whole list.
        /// </summary>
        public bool RemoveBlocklist()
        {
            lock (_lock)
            {
                if (!TryRewriteManagedLines(includeBlocklist: false, out var error))
                {
                    EnforcementHealthy = false;
                    LastError = error;
                    return false;
                }

                EnforcementHealthy = true;
                LastError = null;
                // Zero because no managed lines remain in the file after this write.
                BlockedQueryCount = 0;
                return true;
            }
        }

        /// <summary>
        /// Performs one complete rewrite of the hosts file. It validates the path, snapshots
        /// attributes and security, reads and decodes the file, drops managed lines and optionally
        /// appends the sorted block list. It then writes a temporary file beside the target, swaps
        /// it in with File.Replace while keeping a backup, and verifies content and security by
        /// reading back. It returns true only after both checks pass. Any exception is caught, the
        /// backup is restored if the swap already happened, and the message goes to error. Callers
        /// hold _lock while this enumerates the set.
        /// </summary>
        private bool TryRewriteManagedLines(bool includeBlocklist, out string? error)
        {
            // Stays null on success. It is set only in the catch block.
            error = null;

            // These three locals track what exists on disk, so catch and finally know what to
            // restore and what to delete. temporaryPath is live until the swap consumes it,
            // replacementBackupPath until the backup is deleted or rolled back, and
            // originalReplaced turns true once the hosts content has been swapped.
            string? temporaryPath = null;
            string? replacementBackupPath = null;
            var originalReplaced = false;

            try
            {
                // Refuses to proceed when the hosts path is missing, is a directory, is itself a
                // reparse point, or sits under a directory that is one. Otherwise the read and the
                // swap below would act on whatever a link points at.
                AssertRegularLocalPath(_hostsFilePath);

                var hostsInfo = new FileInfo(_hostsFilePath);
                // Caps the on-disk size before any reading. An empty file passes, since only a
                // negative or too-large length is refused. Existence is tested again here because
                // the file may vanish after AssertRegularLocalPath returns.
                if (!hostsInfo.Exists || hostsInfo.Length < 0 || hostsInfo.Length > MaximumHostsFileBytes)
                {
                    throw new IOException("The Windows hosts file is missing or exceeds the safety limit.");
                }

                // Attributes and the security descriptor are captured before any change so the
                // replacement file can carry them and the commit can be compared against them.
                // Security descriptors exist only on Windows; elsewhere there is none to carry.
                var originalAttributes = hostsInfo.Attributes;
                // Only the DACL, owner and group are requested. The audit section is not included,
                // so it is neither carried to the new file nor compared afterwards.
                var originalSecurity = OperatingSystem.IsWindows()
                    ? new FileInfo(_hostsFilePath).GetAccessControl(
                        AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group)
                    : null;
                // The SDDL string of those same sections is kept for an ordinal comparison after
                // the swap. Off Windows it stays null, and the later comparison of null with null
                // passes.
                var originalSecurityDescriptor = originalSecurity?.GetSecurityDescriptorSddlForm(
                    AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);

                // UTF8Encoding(false, true) rejects invalid byte sequences instead of applying
                // silent character replacement, which would corrupt the security-critical file.
                string original;
                // FileShare.Read admits other readers but keeps writers out while the text is
                // read. The 4 KiB buffer with SequentialScan suits a single front-to-back pass.
                using (var input = new FileStream(
                    _hostsFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    4 * 1024,
                    FileOptions.SequentialScan))
                using (var reader = new StreamReader(
                    input,
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
                    detectEncodingFromByteOrderMarks: true))
                {
                    original = reader.ReadToEnd();
                }

                // Re-measures the decoded text as UTF-8, which also covers growth between the
                // length check and the read. A byte order mark is consumed by the reader and is
                // not counted.
                if (Encoding.UTF8.GetByteCount(original) > MaximumHostsFileBytes)
                {
                    throw new IOException("The Windows hosts file exceeds the safety limit.");
                }

                // Normalises line endings before splitting, CRLF first and then any lone CR, so
                // "a\r\nb\rc" becomes the lines a, b and c with no stray CR characters. Lines
                // ending in the marker are dropped, which removes every sinkhole line from earlier
                // writes while keeping the user's own entries and comments in their original
                // order.
                var retainedLines = original
                    .Replace("\r\n", "\n")
                    .Replace('\r', '\n')
                    .Split('\n')
                    .Where(line => !IsManagedLine(line))
                    .ToList();

                // Trailing blank lines are removed so repeated rewrites do not grow the file. Text
                // ending in a newline splits into a final empty string, and the blank separator
                // from a previous write also ends up here once the managed lines after it are
                // dropped. Without trimming, each write would add another empty line.
                while (retainedLines.Count > 0 && retainedLines[retainedLines.Count - 1].Length == 0)
                {
                    retainedLines.RemoveAt(retainedLines.Count - 1);
                }

                // Only writes that keep enforcement on append entries. With includeBlocklist
                // false, the output is just the retained lines.
                if (includeBlocklist)
                {
                    // SortedSet orders the lines, so the same set always produces byte-identical
                    // output. It also merges names that normalise alike: Example.com. and
                    // example.com become a single example.com line.
                    var normalizedDomains = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Every entry is normalised again here, including those from the initial list
                    // that never went through BlockDomain.
                    foreach (var blockedDomain in _blockedDomains)
                    {
                        if (!TryNormalizeDomain(blockedDomain, out var domain))
                        {
                            // One bad entry fails the entire write before any file is created,
                            // instead of producing a partial list.
                            throw new InvalidDataException("The DNS block list contains an invalid host name.");
                        }

                        normalizedDomains.Add(domain);
                    }

                    // A single blank line separates user content from the managed block. It is
                    // skipped when nothing else remains, so the file does not begin with an empty
                    // line.
                    if (retainedLines.Count > 0)
                    {
                        retainedLines.Add(string.Empty);
                    }

                    foreach (var domain in normalizedDomains)
                    {
                        // Points each name at the IPv4 loopback address, so lookups that consult
                        // the hosts file resolve it to this machine. The marker goes last because
                        // IsManagedLine checks the trimmed end of the line.
                        retainedLines.Add($"127.0.0.1 {domain} {SinkholeMarker}");
                    }
                }

                // Joins with the platform newline and ends with one, so on Windows every line,
                // including the last, ends in CRLF. With no retained lines and no block list, the
                // file becomes a single newline.
                var updated = string.Join(Environment.NewLine, retainedLines) + Environment.NewLine;
                // Measures the output as it will be written, without a byte order mark. This limit
                // is also what bounds how many names the block list can place in the file.
                if (Encoding.UTF8.GetByteCount(updated) > MaximumHostsFileBytes)
                {
                    throw new IOException("The updated Windows hosts file exceeds the safety limit.");
                }

                // GetDirectoryName returns null only for a root path such as C:\, and the throw
                // keeps that from reaching Path.Combine.
                var directory = Path.GetDirectoryName(_hostsFilePath)
                    ?? throw new IOException("The Windows hosts path has no parent directory.");
                // Each write uses a fresh 32-hex-digit GUID in the hosts directory, so the
                // temporary file is written beside the target under a name not used before.
                temporaryPath = Path.Combine(directory, ".quarivio-hosts-" + Guid.NewGuid().ToString("N") + ".tmp");
                // File.Replace moves the current hosts file to this name during the swap. It
                // remains the rollback source until verification completes.
                replacementBackupPath = Path.Combine(directory, ".quarivio-hosts-" + Guid.NewGuid().ToString("N") + ".bak");

                // CreateNew throws if the name already exists, so an existing file at that path is
                // never overwritten or reused. FileShare.None keeps other handles out while
                // writing, and WriteThrough asks the system to bypass its write cache.
                using (var output = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4 * 1024,
                    FileOptions.WriteThrough))
                using (var writer = new StreamWriter(output, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
                {
                    writer.Write(updated);
                    // Flushing the writer pushes its buffered characters into the stream, and
                    // Flush(flushToDisk: true) then asks the system to commit them to storage. The
                    // content is therefore on disk before the swap makes it the live hosts file.
                    writer.Flush();
                    output.Flush(flushToDisk: true);
                }

                // Preserve the original ownership, DACL and attributes on the replacement file.
                if (originalSecurity is not null) new FileInfo(temporaryPath).SetAccessControl(originalSecurity);
                // Copies the original attributes, such as ReadOnly or Hidden, onto the new file,
                // minus the Directory and ReparsePoint bits that the regular-file check on the
                // hosts path rejects.
                File.SetAttributes(temporaryPath, originalAttributes & ~(FileAttributes.Directory | FileAttributes.ReparsePoint));
                // Checks the target again just before the swap, because the directory is visible
                // to other processes while the temporary file is written.
                AssertRegularLocalPath(_hostsFilePath);

                // Swaps the prepared file into the hosts path and moves the previous file to the
                // backup name in one call. ignoreMetadataErrors lets the swap go ahead even if
                // metadata cannot be merged, and the security descriptor comparison below detects
                // a descriptor that changed.
                File.Replace(temporaryPath, _hostsFilePath, replacementBackupPath, ignoreMetadataErrors: true);
                // From here on the live file holds the new content, so any later exception must
                // restore the backup.
                originalReplaced = true;
                // The temporary file no longer exists under its old name, so finally must not try
                // to delete it.
                temporaryPath = null;

                // A third check, after the swap, ensures the readback below reads a regular file
                // and not a link.
                AssertRegularLocalPath(_hostsFilePath);
                // Reads the committed text with the same strict decoder, so invalid bytes throw
                // instead of being silently replaced.
                var committed = File.ReadAllText(
                    _hostsFilePath,
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true));
                // Requires an exact ordinal match with the written text. Any difference, down to
                // one line ending or one character, throws and triggers the rollback.
                if (!string.Equals(committed, updated, StringComparison.Ordinal))
                {
                    throw new IOException("The committed DNS block list failed readback verification.");
                }

                // On Windows the committed file's DACL, owner and group are read back in SDDL
                // form. Elsewhere this stays null to match the null captured earlier.
                var committedSecurityDescriptor = originalSecurity is null ? null : new FileInfo(_hostsFilePath).GetAccessControl(
                    AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group)
                    .GetSecurityDescriptorSddlForm(
                        AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
                // A changed descriptor counts as a failed commit, so the content is rolled back to
                // the backup even though the text itself verified.
                if (!string.Equals(originalSecurityDescriptor, committedSecurityDescriptor, StringComparison.Ordinal))
                {
                    throw new IOException("The committed DNS block list changed the hosts-file security descriptor.");
                }

                // The backup is deleted only after both checks pass. Clearing the variable keeps
                // catch and finally from acting on it.
                File.Delete(replacementBackupPath);
                replacementBackupPath = null;
                return true;
            }
            catch (Exception exception)
            {
                // Rollback runs only when the swap happened and the backup still exists. A failure
                // before the swap leaves the original hosts file in place, so there is nothing to
                // restore.
                if (originalReplaced && replacementBackupPath is not null && File.Exists(replacementBackupPath))
                {
                    try
                    {
                        // Normally the live file is present and the backup replaces it. The Move
                        // branch covers a hosts path that disappeared after the swap.
                        if (File.Exists(_hostsFilePath))
                        {
                            // No second backup is kept during rollback, so the failed new content
                            // is discarded rather than saved.
                            File.Replace(replacementBackupPath, _hostsFilePath, destinationBackupFileName: null, ignoreMetadataErrors: true);
                        }
                        else
                        {
                            File.Move(replacementBackupPath, _hostsFilePath);
                        }

                        // The restore has consumed the backup name, so finally has nothing left to
                        // delete there.
                        replacementBackupPath = null;
                    }
                    catch (Exception rollbackException)
                    {
                        // When both the commit and the rollback fail, the rollback message is
                        // reported, because the state of the hosts file is then uncertain.
                        error = "DNS enforcement failed and rollback also failed: " + rollbackException.Message;
                    }
                }

                // Keeps the rollback message when one was set. Otherwise it reports the original
                // failure, including every case where the rollback succeeded.
                error ??= "DNS enforcement failed: " + exception.Message;
                return false;
            }
            finally
            {
                // Removes the temporary file if the swap never happened, for example when writing
                // or the pre-swap path check threw. TryDelete ignores a null path and swallows
                // errors, so cleanup cannot replace the result already chosen.
                TryDelete(temporaryPath);
                // Removes any backup still recorded here after verification or rollback.
                TryDelete(replacementBackupPath);
            }
        }

        private static bool IsManagedLine(string? line)
        {
            return !string.IsNullOrEmpty(line) && line.TrimEnd().EndsWith(SinkholeMarker, StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns user input into the lowercase ASCII form written to the file, returning false
        /// instead of throwing, with normalized left empty on failure. For example, " Example.COM.
        /// " is trimmed to Example.COM and passes the character checks. IdnMapping and lowercasing
        /// give example.com, which has a dot after position 0, counts as a DNS name and has labels
        /// of 7 and 3 characters, so normalized becomes example.com.
        /// </summary>
        private static bool TryNormalizeDomain(string? value, out string normalized)
        {
            normalized = "";
            // The 512-character cap bounds the input before any IDN work. The 253-character limit
            // is enforced after conversion, because the punycode form of a non-ASCII label is
            // longer than the label itself.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 512)
            {
                return false;
            }

            // Surrounding whitespace and any trailing dots are removed, so a fully qualified
            // example.com. matches the same entry as example.com.
            var candidate = value.Trim().TrimEnd('.');
            // Rejects control characters, slashes, backslashes, colons, spaces and tabs. Values
            // like a/b, host:80 or a space-separated pair would otherwise break the
            // single-name-per-line hosts format.
            if (candidate.Length == 0 ||
                candidate.Any(char.IsControl) ||
                candidate.IndexOfAny(new[] { '/', '\\', ':', ' ', '\t' }) >= 0)
            {
                return false;
            }

            try
            {
                // GetAscii converts Unicode labels to their xn-- punycode form and throws
                // ArgumentException for names it cannot map. Lowercasing makes the stored form
                // independent of input case.
                candidate = new IdnMapping().GetAscii(candidate).ToLowerInvariant();
            }
            catch (ArgumentException)
            {
                return false;
            }

            // Three rejections. The first is more than 253 characters. The second is no dot or a
            // leading dot: a single-label name such as localhost fails because IndexOf returns -1,
            // and one starting with a dot fails because it returns 0. The third is anything
            // Uri.CheckHostName does not classify as a DNS name, which excludes IP address
            // literals such as 10.0.0.1.
            if (candidate.Length > 253 ||
                candidate.IndexOf('.') <= 0 ||
                Uri.CheckHostName(candidate) != UriHostNameType.Dns)
            {
                return false;
            }

            // Each label must be 1 to 63 characters long and may not start or end with a hyphen.
            // a-.example fails on its first label, while a-b.example passes.
            foreach (var label in candidate.Split('.'))
            {
                if (label.Length is < 1 or > 63 ||
                    label[0] == '-' ||
                    label[label.Length - 1] == '-')
                {
                    return false;
                }
            }

            // Only fully validated output is assigned, so callers never receive a partial value on
            // failure.
            normalized = candidate;
            return true;
        }

        /// <summary>
        /// Throws IOException unless the path names an existing regular file. It must not be a
        /// directory or a reparse point such as a symbolic link, and no ancestor directory up to
        /// the root may be a reparse point either. TryRewriteManagedLines calls it before the read,
        /// just before the swap and after the swap.
        /// </summary>
        private static void AssertRegularLocalPath(string path)
        {
            var file = new FileInfo(path);
            if (!file.Exists || (file.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw new IOException("The Windows hosts path is not a regular file.");
            }

            // Walks Parent links up to the volume root, whose Parent is null. For
            // C:\Windows\System32\drivers\etc\hosts it checks etc, drivers, System32, Windows and
            // C:\.
            for (var directory = file.Directory; directory is not null; directory = directory.Parent)
            {
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("The Windows hosts path traverses a reparse point.");
                }
            }
        }

        /// <summary>
        /// Best-effort cleanup used only from finally. It skips null or empty paths and files that
        /// no longer exist, and it ignores any exception so the rewrite's own result and error
        /// message survive.
        /// </summary>
        private static void TryDelete(string? path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // The operation already failed, or rollback consumed this path.
            }
        }
    }
}
