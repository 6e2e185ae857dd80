# Platzhalter für das BauDoku-Programm (nicht Teil dieses Repositorys).
Write-Host "BauDoku (Platzhalter) – Port 8080"
