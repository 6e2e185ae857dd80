@rem Platzhalter für das BauDoku-Programm (nicht Teil dieses Repositorys): startet den Server.
@echo off
powershell -ExecutionPolicy Bypass -File "%~dp0server.ps1"
