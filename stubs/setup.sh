#!/bin/bash
# Stands in for the Windows host's own software and for the download servers: installs what the stand-ins need
# (Debian packages, PowerShell 7.6.10 as a dotnet tool in .tools/), builds the user32 stand-in (stubs/user32.c)
# into .state/lib, builds in .state/pe the WinPE authors' sites that stubs/pe-sites.py serves (a Strelec release
# zip and a Hiren's ISO, their pages, a local CA that Mono trusts from .state/config), and builds in .state/www a
# products.xml listing a small real ESD (editions Professional and Core) per language for this machine's
# architecture. Idempotent, quick when already done.
set -e
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
pkgs="mono-devel libgdiplus xvfb xauth nginx-light wimtools python3 gcc 7zip xorriso openssl"
www=$root/.state/www

if [ "$(dpkg-query -W -f='${Status}\n' $pkgs 2>/dev/null | grep -c '^install ok installed$')" != "$(echo $pkgs | wc -w)" ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y $pkgs || { apt-get update && apt-get install -y $pkgs; }
fi
[ -x "$root/.tools/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$root/.tools"
[ -f "$root/.state/lib/libuser32.so" ] || { mkdir -p "$root/.state/lib" && gcc -shared -fPIC -o "$root/.state/lib/libuser32.so" "$root/stubs/user32.c"; }

# The WinPE authors' sites: sergeistrelec.name (release list, release post), pixeldrain.com (file info, the file),
# www.hirensbootcd.org (download page, the ISO), as .state/pe/<host>/<path>, sizes and hashes from the files.
if [ ! -d "$root/.state/pe" ]; then
  pe=$(mktemp -d)
  trap 'rm -rf "$pe"' EXIT
  list=$pe/sergeistrelec.name/winpe-10-8-sergei-strelec-english drain=$pe/pixeldrain.com/api/file hbcd=$pe/www.hirensbootcd.org
  mkdir -p "$pe/img/Windows/System32" "$pe/iso/SSTR" "$pe/hbcd/sources" "$pe/hbcd/boot" "$list" "$drain/Ew1nStr3" "$hbcd/download" "$hbcd/files" "$pe/tls"
  head -c 3000000 /dev/urandom > "$pe/img/Windows/System32/winpe.bin"
  wimlib-imagex capture "$pe/img" "$pe/iso/SSTR/strelec11x64Eng.wim" "WinPE" --no-acls >/dev/null
  echo "EasyWin stand-in boot.sdi" > "$pe/iso/SSTR/boot.sdi"
  cp "$pe/iso/SSTR/strelec11x64Eng.wim" "$pe/hbcd/sources/boot.wim"
  cp "$pe/iso/SSTR/boot.sdi" "$pe/hbcd/boot/boot.sdi"
  name=WinPE10_8_Sergei_Strelec_x64_2025.01.06_English
  xorriso -as mkisofs -quiet -V SSTR -o "$pe/$name.iso" "$pe/iso" 2>/dev/null
  xorriso -as mkisofs -quiet -V HBCD_PE_X64 -o "$hbcd/files/HBCD_PE_x64.iso" "$pe/hbcd" 2>/dev/null
  (cd "$pe" && 7zz a -tzip -mx0 -mem=AES256 -pstrelec "$name.zip" "$name.iso" >/dev/null)
  mv "$pe/$name.zip" "$drain/Ew1nStr3?download"
  zip=$drain/Ew1nStr3?download iso=$hbcd/files/HBCD_PE_x64.iso
  isoSize=$(stat -c %s "$iso")
  cat > "$list/index.html" <<HTML
<html><body><h1>WinPE 10-8 Sergei Strelec (English)</h1>
<a href="https://sergeistrelec.name/winpe-10-8-sergei-strelec-english/1240-winpe-10-8-sergei-strelec-x64-20250106-english-version.html">WinPE 10-8 Sergei Strelec (x64) 2025.01.06 English version</a>
</body></html>
HTML
  cat > "$list/1240-winpe-10-8-sergei-strelec-x64-20250106-english-version.html" <<HTML
<html><body><h1>WinPE 10-8 Sergei Strelec (x64) 2025.01.06 English version</h1>
<p>Download: <a href="https://pixeldrain.com/u/Ew1nStr3">https://pixeldrain.com/u/Ew1nStr3</a></p>
<p>$name.iso SHA-1: <b>$(sha1sum "$pe/$name.iso" | cut -d' ' -f1)</b></p>
<p>Password for archive : <b>strelec</b></p>
<p>=====</p>
</body></html>
HTML
  printf '{"id":"Ew1nStr3","name":"%s","size":%s,"hash_sha256":"%s"}' "$name.zip" "$(stat -c %s "$zip")" \
    "$(sha256sum "$zip" | cut -d' ' -f1)" > "$drain/Ew1nStr3/info"
  cat > "$hbcd/download/index.html" <<HTML
<html><body><h2>Hiren's BootCD PE x64 (v1.0.8)</h2>
<a href="https://www.hirensbootcd.org/files/HBCD_PE_x64.iso">HBCD_PE_x64.iso</a>
<p>Filesize $((isoSize / 1048576)) MB ($isoSize bytes)</p>
<p>SHA-256 $(sha256sum "$iso" | cut -d' ' -f1)</p>
</body></html>
HTML
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=EasyWin stand-in CA" -keyout "$pe/tls/ca.key" \
    -out "$pe/tls/ca.pem" -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=keyCertSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=sergeistrelec.name" -keyout "$pe/tls/site.key" -out "$pe/site.csr" 2>/dev/null
  printf 'subjectAltName=DNS:sergeistrelec.name,DNS:pixeldrain.com,DNS:www.hirensbootcd.org\nextendedKeyUsage=serverAuth\n' > "$pe/ext"
  openssl x509 -req -in "$pe/site.csr" -CA "$pe/tls/ca.pem" -CAkey "$pe/tls/ca.key" -CAcreateserial -days 825 \
    -extfile "$pe/ext" -out "$pe/tls/site.pem" 2>/dev/null
  rm -rf "$root/.state/config"  # this CA alone: syncing a new CA of the same name over an old one empties the BTLS store
  XDG_CONFIG_HOME=$root/.state/config cert-sync --quiet --user "$pe/tls/ca.pem" >/dev/null
  rm -rf "$pe/img" "$pe/iso" "$pe/hbcd" "$pe/$name.iso" "$pe/site.csr" "$pe/ext"
  mv "$pe" "$root/.state/pe"
fi
[ -f "$www/products.xml" ] && exit 0

# One fixed port per checkout, so that several checkouts on one machine each have their own server.
http=http://127.0.0.1:$((18080 + $(printf %s "$root" | cksum | cut -d' ' -f1) % 900))
case "$(uname -m)" in
  aarch64|arm64) arch=12; catArch=ARM64; tag=A64FRE ;;
  x86_64|amd64) arch=9; catArch=x64; tag=x64FRE ;;
  *) arch=0; catArch=x86; tag=x86FRE ;;
esac
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
mkdir -p "$tmp/img/Windows/System32" "$www"
echo "EasyWin stand-in image" > "$tmp/img/Windows/explorer.exe"
echo "stand-in" > "$tmp/img/Windows/System32/ntoskrnl.exe"
files=""
for lang in en-us:English fr-fr:French; do
  code=${lang%%:*} op=capture
  for ed in "Professional:Windows 11 Pro" "Core:Windows 11 Home"; do
    id=${ed%%:*} title=${ed#*:}
    wimlib-imagex $op "$tmp/img" "$tmp/$code.wim" "$title" --no-acls \
      --image-property "DISPLAYNAME=$title" --image-property "DESCRIPTION=$title" --image-property "FLAGS=$id" \
      --image-property "WINDOWS/EDITIONID=$id" --image-property "WINDOWS/ARCH=$arch" \
      --image-property "WINDOWS/VERSION/MAJOR=10" --image-property "WINDOWS/VERSION/MINOR=0" \
      --image-property "WINDOWS/VERSION/BUILD=26100" --image-property "WINDOWS/LANGUAGES/LANGUAGE=$code" \
      --image-property "WINDOWS/LANGUAGES/DEFAULT=$code" >/dev/null
    op=append
  done
  esd=26100.1.240331-1435.ge_release_CLIENTCONSUMER_RET_${tag}_$code.esd
  wimlib-imagex export "$tmp/$code.wim" all "$www/$esd" --solid >/dev/null
  files="$files
        <File id=\"$code\">
          <FileName>$esd</FileName>
          <LanguageCode>$code</LanguageCode>
          <Language>${lang#*:}</Language>
          <Edition>Professional</Edition>
          <Architecture>$catArch</Architecture>
          <Size>$(stat -c %s "$www/$esd")</Size>
          <Sha1>$(sha1sum "$www/$esd" | cut -d' ' -f1)</Sha1>
          <Sha256>$(sha256sum "$www/$esd" | cut -d' ' -f1)</Sha256>
          <FilePath>$http/$esd</FilePath>
          <IsRetailOnly>False</IsRetailOnly>
        </File>"
done
echo "$http" > "$root/.state/http"
cat > "$tmp/products.xml" <<XML
<?xml version="1.0" encoding="UTF-8"?>
<MCT>
  <Catalogs>
    <Catalog version="1.0">
      <PublishedMedia id="1">
        <Files>$files
        </Files>
      </PublishedMedia>
    </Catalog>
  </Catalogs>
</MCT>
XML
mv "$tmp/products.xml" "$www/products.xml"
