#!/bin/bash
# Stands in for the Windows host's own software and for Microsoft's download server: installs what the
# stand-ins need (Debian packages, PowerShell 7.6.10 as a dotnet tool in .tools/), builds the user32 stand-in
# (stubs/user32.c) into .state/lib, and builds in .state/www a products.xml listing a small real ESD (editions
# Professional and Core) per language for this machine's architecture. Idempotent, quick when already done.
set -e
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
pkgs="mono-devel libgdiplus xvfb xauth nginx-light wimtools python3 gcc"
www=$root/.state/www

if [ "$(dpkg-query -W -f='${Status}\n' $pkgs 2>/dev/null | grep -c '^install ok installed$')" != "$(echo $pkgs | wc -w)" ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y $pkgs || { apt-get update && apt-get install -y $pkgs; }
fi
[ -x "$root/.tools/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$root/.tools"
[ -f "$root/.state/lib/libuser32.so" ] || { mkdir -p "$root/.state/lib" && gcc -shared -fPIC -o "$root/.state/lib/libuser32.so" "$root/stubs/user32.c"; }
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
