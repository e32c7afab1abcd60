@echo off
rem Builds StreamMixSpoutBridge.dll (SpoutDxWrapper.cpp and the Spout 2.007 SDK's spoutDX sources)
rem into bin\, which the app's build copies beside StreamMixDisplay.exe.
rem Run it from an "x64 Native Tools Command Prompt for VS" (ARM64: the arm64 one), with the
rem Spout2 2.007 SDK checked out. SPOUT_SDK is that checkout's root; by default a folder Spout2
rem beside this repository (not inside src\, whose .cs files the app compiles).
setlocal
if "%SPOUT_SDK%"=="" set "SPOUT_SDK=%~dp0..\..\..\Spout2"
set "SDX=%SPOUT_SDK%\SPOUTSDK\SpoutDirectX\SpoutDX"
set "SGL=%SPOUT_SDK%\SPOUTSDK\SpoutGL"
if not exist "%SDX%\SpoutDX.cpp" (
  echo Spout 2.007 SDK not found at "%SPOUT_SDK%" ^(expected SPOUTSDK\SpoutDirectX\SpoutDX\SpoutDX.cpp^).
  exit /b 1
)
where cl >nul 2>nul || (echo cl.exe not found: run this from a Visual Studio Native Tools Command Prompt. & exit /b 1)
if not exist "%~dp0bin" mkdir "%~dp0bin"
if not exist "%~dp0obj" mkdir "%~dp0obj"
cl /nologo /LD /O2 /EHsc /MT /std:c++17 /DNDEBUG /I "%SDX%" /Fo"%~dp0obj\\" ^
  "%~dp0SpoutDxWrapper.cpp" "%SDX%\SpoutDX.cpp" ^
  "%SGL%\SpoutCopy.cpp" "%SGL%\SpoutDirectX.cpp" "%SGL%\SpoutFrameCount.cpp" ^
  "%SGL%\SpoutSenderNames.cpp" "%SGL%\SpoutSharedMemory.cpp" "%SGL%\SpoutUtils.cpp" ^
  /Fe"%~dp0bin\StreamMixSpoutBridge.dll" ^
  /link d3d11.lib dxgi.lib user32.lib gdi32.lib advapi32.lib shell32.lib ole32.lib shlwapi.lib version.lib winmm.lib
if errorlevel 1 exit /b 1
echo Built %~dp0bin\StreamMixSpoutBridge.dll
