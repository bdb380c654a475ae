@echo off
rem CyreDex install script. WinPE runs it at start (winpeshl.ini): it finds the workspace by its
rem cyredex_ws.cmd and the old Windows partition, formats that partition, applies the chosen
rem edition's image, makes it bootable, hands over the CyreDex folder, unattend.xml and
rem SetupComplete.cmd, and restarts.
set WS=
set OS=
for %%d in (C D E F G H I J K L M N O P Q R S T U V W Y Z) do (
  if exist %%d:\cyredex_ws.cmd set WS=%%d:
  if not exist %%d:\cyredex_ws.cmd if exist %%d:\Windows\System32\config\SYSTEM set OS=%%d:
)
if "%WS%"=="" goto fail
if "%OS%"=="" goto fail
call %WS%\cyredex_ws.cmd
echo CyreDex: installing Windows on %OS% from %WS%\%IMG% (index %IDX%)
(echo select volume %OS:~0,1%& echo format quick fs=ntfs label=Windows override) > X:\cyredex_format.txt
diskpart /s X:\cyredex_format.txt || goto fail
dism /Apply-Image /ImageFile:%WS%\%IMG% /Index:%IDX% /ApplyDir:%OS%\ || goto fail
bcdboot %OS%\Windows || goto fail
xcopy %WS%\CyreDex %OS%\CyreDex\ /e /i /h /y
md %OS%\Windows\Panther
copy /y %WS%\unattend.xml %OS%\Windows\Panther\unattend.xml
md %OS%\Windows\Setup\Scripts
copy /y %WS%\SetupComplete.cmd %OS%\Windows\Setup\Scripts\SetupComplete.cmd
wpeutil reboot
exit /b 0
:fail
echo CyreDex: the install could not go on. Workspace "%WS%", Windows partition "%OS%".
cmd /k
