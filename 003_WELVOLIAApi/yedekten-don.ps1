# WELVOLIA yedeğini geri yükler (Backup.cs'nin yedek-bilgisi.txt notundaki adımlar).
# Önce sunucuyu durdurun; betik arşivdeki dosyaların tümünü veri klasörüne açar, welvolia.db-wal ve
# welvolia.db-shm varsa siler. Sonra sunucuyu yeniden başlatın.
#   -Yedek         yedek arşivi (.zip); verilmezse yedek klasöründeki en yeni welvolia-yedek-*.zip
#   -Veri          veri klasörü (Database:DataFolder); verilmezse sunucunun varsayılanı
#   -YedekKlasoru  yedek klasörü (Backup:Folder); verilmezse <veri>/backups
param(
    [string]$Yedek,
    [string]$Veri = (Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'WELVOLIA'),
    [string]$YedekKlasoru = (Join-Path $Veri 'backups')
)
$ErrorActionPreference = 'Stop'

if (-not $Yedek) {
    $Yedek = Get-ChildItem -LiteralPath $YedekKlasoru -File |
        Where-Object Name -Match '^welvolia-yedek-\d{8}-\d{6}-(otomatik|elle)\.zip$' |
        Sort-Object LastWriteTimeUtc -Descending | Select-Object -First 1 -ExpandProperty FullName
    if (-not $Yedek) { throw "Yedek bulunamadı: $YedekKlasoru" }
}

Write-Host "Geri yükleniyor: $Yedek -> $Veri"
foreach ($name in 'welvolia.db-wal', 'welvolia.db-shm') {
    $path = Join-Path $Veri $name
    if (Test-Path -LiteralPath $path) { Remove-Item -LiteralPath $path }
}
Expand-Archive -LiteralPath $Yedek -DestinationPath $Veri -Force
Write-Host 'Yedek geri yüklendi. Sunucuyu yeniden başlatın.'
