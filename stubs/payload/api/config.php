<?php
// Stand-in for the club application's local settings.
return [];
